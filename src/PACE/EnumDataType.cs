/*
 * Holds the registry value type codes. Each member has the number Windows uses for it, so an
 * integer type read from the registry can be cast straight to this enum.
 */
namespace PACE.Common.RegistryFileParser.Abstraction
{
    public static class EnumDataType
    {
        /// <summary>
        /// The Win32 REG_* codes.
        /// </summary>
        public enum RegistryDataType
        {
            REG_NONE = 0,
            REG_SZ = 1,
            REG_EXPAND_SZ = 2,
            REG_BINARY = 3,
            REG_DWORD = 4,
            REG_DWORD_BIG_ENDIAN = 5,
            REG_LINK = 6,
            REG_MULTI_SZ = 7,
            REG_RESOURCE_LIST = 8,
            REG_RESOURCE_REQUIREMENTS_LIST_NT4 = 9,
            REG_RESOURCE_REQUIREMENTS_LIST = 10,
            REG_QWORD = 11,
        }
    }
}
