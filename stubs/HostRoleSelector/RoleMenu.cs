// Stand-in for the role selector plugin (local.dramerex.hostroleselector): the host's role menu. A role can be
// chosen only while its availability callback allows it; apply(true/false) runs when the choice changes.
using System;
using System.Collections.Generic;

namespace HostRoleSeries {
    public static class RoleMenu {
        public sealed class Role {
            public string Id, Name, Description; public int Order; public Func<bool> Available; public Action<bool> Apply;
        }
        public static readonly List<Role> Roles = new List<Role>();
        private static Role selected;
        public static bool InputBlocked { get; set; }
        public static void Register(string id, string name, string description, int order, Func<bool> available, Action<bool> apply) {
            Unregister(id);
            Roles.Add(new Role { Id = id, Name = name, Description = description, Order = order, Available = available, Apply = apply });
            Roles.Sort((a, b) => a.Order.CompareTo(b.Order));
        }
        public static void Unregister(string id) {
            if (selected != null && selected.Id == id) selected = null;
            Roles.RemoveAll(role => role.Id == id);
        }
        public static bool IsSelected(string id) { return selected != null && selected.Id == id; }
        public static bool Choose(string name) {
            Role role = name == null ? null : Roles.Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (name != null && (role == null || !role.Available())) return false;
            Role previous = selected; if (previous == role) return true;
            selected = role;
            previous?.Apply(false); role?.Apply(true);
            return true;
        }
    }
}
