/*
 * Models the access rules of files, directories and registry keys, and finds the objects whose
 * rules changed between two snapshots. GetPermissions turns a security object into a
 * PermissionObject with one PermissionRule per access rule. The PermissionDifferenceList
 * constructor takes an old and a new PermissionList. It keeps each new object that has no matching
 * old object, or whose rules differ, together with that old object. Objects present only in the
 * old list are not kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BusinessLayer.Permissions
{
    public enum PermissionObjectType
    {
        File,
        Directory,
    }

    /// <summary>
    /// One access rule of an object's security.
    /// </summary>
    public class PermissionRule
    {
        public string Sid { get; set; }
        /// <summary>
        /// Holds FileSystemRights or RegistryRights as an int, depending on the kind of rule that
        /// Rules read.
        /// </summary>
        public int Rights { get; set; }
        public AccessControlType AccessType { get; set; }
        public bool Inherited { get; set; }
    }

    public class PermissionObject
    {
        public string Path { get; set; }
        public List<PermissionRule> Rules { get; set; } = new List<PermissionRule>();
    }

    public class PermissionObjectFile : PermissionObject
    {
        public PermissionObjectType Type { get; set; }
    }

    public class PermissionObjectRegistry : PermissionObject
    {
    }

    public class PermissionList
    {
        public List<PermissionObjectFile> FileSystemPermissions { get; set; } = new List<PermissionObjectFile>();
        public List<PermissionObjectRegistry> RegistryPermissions { get; set; } = new List<PermissionObjectRegistry>();
    }

    /// <summary>
    /// The objects whose rules differ between an old and a new list, each with its old and its
    /// new rules.
    /// </summary>
    public class PermissionDifferenceList
    {
        /// <summary>
        /// Holds only objects that matched a new one, so it can be shorter than New and is not
        /// index-aligned with it.
        /// </summary>
        public PermissionList Old { get; set; } = new PermissionList();
        public PermissionList New { get; set; } = new PermissionList();

        /// <summary>
        /// Leaves both lists empty; XmlSerializer needs a public parameterless constructor to read
        /// this type back.
        /// </summary>
        public PermissionDifferenceList()
        {
        }

        public PermissionDifferenceList(PermissionList oldList, PermissionList newList)
        {
            // Files and directories match only when Type agrees, so a file and a directory with
            // the same path are never compared; registry objects match by path alone.
            AddDifferences(oldList.FileSystemPermissions, newList.FileSystemPermissions,
                Old.FileSystemPermissions, New.FileSystemPermissions, (o, n) => o.Type == n.Type);
            AddDifferences(oldList.RegistryPermissions, newList.RegistryPermissions,
                Old.RegistryPermissions, New.RegistryPermissions, (o, n) => true);
        }

        /// <summary>
        /// Objects are matched by kind and path, ignoring case.
        /// </summary>
        private static void AddDifferences<T>(List<T> oldObjects, List<T> newObjects, List<T> oldResult, List<T> newResult,
            Func<T, T, bool> sameKind) where T : PermissionObject
        {
            foreach (T newObject in newObjects)
            {
                // Find takes the first match, so only the first of several old entries with the
                // same path is compared.
                T oldObject = oldObjects.Find(o => sameKind(o, newObject) && string.Compare(o.Path, newObject.Path, true) == 0);
                if (oldObject != null && SameRules(oldObject.Rules, newObject.Rules))
                    continue;

                // A new object with no old counterpart goes to New alone.
                if (oldObject != null)
                    oldResult.Add(oldObject);
                newResult.Add(newObject);
            }
        }

        private static bool SameRules(List<PermissionRule> rules1, List<PermissionRule> rules2)
        {
            // Rules are compared in order, so [A, B] against [B, A] counts as changed. The Count
            // check is needed because Zip stops at the shorter list.
            return rules1.Count == rules2.Count && rules1.Zip(rules2, (r1, r2) =>
                r1.Sid == r2.Sid && r1.Rights == r2.Rights && r1.AccessType == r2.AccessType && r1.Inherited == r2.Inherited).All(same => same);
        }
    }

    /// <summary>
    /// Reads the access rules of a security object; a null security gives none.
    /// </summary>
    public static class GetPermissions
    {
        public static PermissionObjectFile File(string path, FileSecurity security)
        {
            return new PermissionObjectFile { Type = PermissionObjectType.File, Path = path, Rules = Rules(security) };
        }

        public static PermissionObjectFile Directory(string path, DirectorySecurity security)
        {
            return new PermissionObjectFile { Type = PermissionObjectType.Directory, Path = path, Rules = Rules(security) };
        }

        public static PermissionObjectRegistry RegKey(string path, RegistrySecurity security)
        {
            return new PermissionObjectRegistry { Path = path, Rules = Rules(security) };
        }

        private static List<PermissionRule> Rules(CommonObjectSecurity security)
        {
            List<PermissionRule> rules = new List<PermissionRule>();
            // An object without a descriptor gets zero rules, so it equals only another object
            // with zero rules.
            if (security == null)
                return rules;

            // Both explicit and inherited rules are read, with identities given as SIDs, so Sid
            // holds a SID's string form.
            foreach (AccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // Any rule that is not a FileSystemAccessRule is cast to RegistryAccessRule, so
                // the security passed in must be file system or registry security.
                FileSystemAccessRule fileRule = rule as FileSystemAccessRule;
                rules.Add(new PermissionRule
                {
                    Sid = rule.IdentityReference.Value,
                    Rights = fileRule != null ? (int)fileRule.FileSystemRights : (int)((RegistryAccessRule)rule).RegistryRights,
                    AccessType = rule.AccessControlType,
                    Inherited = rule.IsInherited,
                });
            }
            return rules;
        }
    }
}
