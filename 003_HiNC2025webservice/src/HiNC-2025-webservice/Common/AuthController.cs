/*
 * Serves api/auth: status, login and logout, all marked AllowAnonymous so a caller can reach them
 * before it holds a cookie. Login compares the posted name and password with AuthConfig.Users; on
 * a match it signs in with the cookie scheme under a single Name claim, which AuthConfig.IsAdmin
 * later looks up. Status reports the result back. With the gate off, login and logout answer at
 * once and never touch the cookie. RemoteIp and ForLog shape what the log lines show of a request.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Common {
    [ApiController]
    [Route("api/auth")]
    [AllowAnonymous]
    public class AuthController : ControllerBase {

        private readonly AuthConfig _auth;
        private readonly ILogger<AuthController> _logger;

        public AuthController(AuthConfig auth, ILogger<AuthController> logger) {
            _auth = auth;
            _logger = logger;
        }

        /// <summary>
        /// The connection as the log should name it: the address the request
        /// came from, with the X-Original-For header appended when present.
        /// </summary>
        private string RemoteIp {
            get {
                // "?" stands in when the connection reports no remote address.
                var ip = HttpContext?.Connection?.RemoteIpAddress?.ToString() ?? "?";
                // A missing header gives an empty string here, so the plain address is returned;
                // with the header present the result reads "A via B".
                var forwardedFor = HttpContext?.Request?.Headers["X-Original-For"].ToString();
                return string.IsNullOrEmpty(forwardedFor) ? ip : $"{ip} via {forwardedFor}";
            }
        }

        /// <summary>
        /// What a name may show of itself in a log line: control characters
        /// replaced by '?', cut at 64 characters with "..." appended.
        /// </summary>
        private static string ForLog(string name) {
            if (string.IsNullOrEmpty(name)) {
                return "";
            }
            // Control characters become '?', so a name holding a line break still logs as one
            // line.
            var safe = new string(name.Select(c => char.IsControl(c) ? '?' : c).ToArray());
            // A 70-character name keeps its first 64 characters plus "...", 67 in all; a name of
            // 64 or fewer is returned whole.
            return safe.Length > 64 ? safe.Substring(0, 64) + "..." : safe;
        }

        /// <summary>
        /// Admin comes from IsAdmin, so with the gate off it is true even for an anonymous caller;
        /// Version is null when ApiVersion is null.
        /// </summary>
        [HttpGet("status")]
        public AuthStatusResponse Status()
            => new AuthStatusResponse {
                Enabled = _auth.Enabled,
                Authenticated = User?.Identity?.IsAuthenticated ?? false,
                Username = User?.Identity?.Name,
                Admin = _auth.IsAdmin(User),
                Version = Hi.MachiningProcs.MachiningProject.ApiVersion?.ToString()
            };

        [HttpPost("login")]
        public async Task<IActionResult> Login(
            [FromBody] LoginRequest request) {
            // Gate off: the caller is reported as authenticated, no cookie is issued, and Username
            // stays null.
            if (!_auth.Enabled) {
                return Ok(new LoginResponse { Authenticated = true });
            }
            // One answer for a wrong username and a wrong password both, so a
            // caller cannot read the user list off the two apart.
            var match = _auth.Users?.FirstOrDefault(u =>
                u.Username == request?.Username &&
                u.Password != null &&
                u.Password == request?.Password);
            // match is also null when the body is missing, or when the configured entry has a null
            // Password, so such an entry can never sign in. The requested name is caller text and
            // goes through ForLog; the password is never logged.
            if (match == null) {
                _logger.LogWarning("Login refused for user {Username} from {RemoteIp}", ForLog(request?.Username), RemoteIp);
                return Unauthorized(new { ErrorMessage = "Incorrect username or password", Error = "InvalidCredentials" });
            }
            // Only the name goes into the cookie, not the Admin flag, so IsAdmin reads the Users
            // list as it stands on each request.
            var claims = new[] { new Claim(ClaimTypes.Name, match.Username) };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignInAsync(
                CookieAuthenticationDefaults.AuthenticationScheme,
                new ClaimsPrincipal(identity));
            // Logged without ForLog: the name comes from the matched configuration entry, not
            // straight from the request.
            _logger.LogInformation("Login: {Username} from {RemoteIp}", match.Username, RemoteIp);
            return Ok(new LoginResponse { Authenticated = true, Username = match.Username });
        }

        [HttpPost("logout")]
        public async Task<IActionResult> Logout() {
            // Gate off: nothing is logged and no sign-out runs, but the answer below is still
            // sent.
            if (_auth.Enabled) {
                _logger.LogInformation("Logout: {Username} from {RemoteIp}", User?.Identity?.Name ?? "(not signed in)", RemoteIp);
                await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            }
            // Authenticated is false in both cases, even with the gate off, where Login and Status
            // would report true.
            return Ok(new LoginResponse { Authenticated = false });
        }
    }

    /// <summary>
    /// The body of GET api/auth/status; Username is null when no one is signed in.
    /// </summary>
    public class AuthStatusResponse {
        public bool Enabled { get; set; }
        public bool Authenticated { get; set; }
        public string Username { get; set; }
        public bool Admin { get; set; }
        /// <summary>
        /// MachiningProject.ApiVersion at this service.
        /// </summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Both strings are compared with ==, which is ordinal and case-sensitive, so "Admin" and
    /// "admin" are different users.
    /// </summary>
    public class LoginRequest {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Username is set only after a successful sign-in with the gate on; otherwise it stays null.
    /// </summary>
    public class LoginResponse {
        public bool Authenticated { get; set; }
        public string Username { get; set; }
    }
}
