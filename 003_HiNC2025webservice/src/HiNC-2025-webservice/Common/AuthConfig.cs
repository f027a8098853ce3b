using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace SyleMex_webservice.Common {
    /// <summary>
    /// Unset properties keep the defaults below.
    /// </summary>
    public class AuthConfig {

        /// <summary>
        /// Whether sign-in is asked; off, every request runs as an
        /// administrator (IsAdmin below).
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// A session lasts 8 hours unless configured otherwise.
        /// </summary>
        public int SessionHours { get; set; } = 8;
        public bool SlidingExpiration { get; set; } = true;
        public string CookieName { get; set; } = "HiNC.Auth";
        public List<AuthUser> Users { get; set; } = new List<AuthUser>();

        /// <summary>
        /// True when the gate is off, or the signed-in user is an administrator
        /// in Users as the configuration stands now.
        /// </summary>
        public bool IsAdmin(System.Security.Claims.ClaimsPrincipal user) {
            if (!Enabled) {
                return true;
            }
            if (user == null || user.Identity?.IsAuthenticated != true) {
                return false;
            }
            var name = user.Identity.Name;
            // Admin is looked up in Users on every call rather than kept in the cookie. The name
            // comparison is ordinal and case-sensitive.
            return name != null
                && Users != null
                && System.Linq.Enumerable.Any(Users, u => u != null && u.Admin && u.Username == name);
        }
    }

    public class AuthUser {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Admin { get; set; }
    }
}
