using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    /// <summary>
    /// Authorization is declared per action rather than on the class, so a new action needs its own
    /// [Authorize] and AssertAuthorized call.
    /// </summary>
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            var data = _globalAppSettings
                .GetSnapshot()
                .GetDeploymentContent();
            // This can be null when no deployment content is stored; Post fills that case in, but
            // Get returns it as is.
            return data;
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }
            try
            {
                var snapshot = _globalAppSettings.GetSnapshot();
                if (snapshot.AuthenticationType() != "ManicTime")
                {
                    var parts = clientUsername.Split('\\');
                    if (parts.Length != 2)
                    {
                        return ClientValidStatus.Invalid;
                    }

                    // When the admin is not changing the password, the check uses the password
                    // already saved in the deployment content, which may be null.
                    if (!updateClientPassword)
                    {
                        var deployment = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                        clientPassword = deployment?.Server?.Password;
                    }

                    return CheckWindowsUser(parts[0], parts[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
                }
                // The lookup key is lowercased, so a name typed as "User1" is searched as "user1".
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (users.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }
                
                // The result is Valid when exactly one match has a null LockSecret, and
                // ValidButNeedsCredentials when every match has one. SingleOrDefault throws if two
                // or more matches have a null LockSecret, and the catch turns that into Invalid.
                var foundUser = users.SingleOrDefault(a => a.LockSecret == null);
                return foundUser != null ? ClientValidStatus.Valid : ClientValidStatus.ValidButNeedsCredentials;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }
        
        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string workgroupOrDomain, string username, string password)
        {
            // A prefix equal to this computer's name, compared without case, is checked against
            // local machine accounts; any other prefix is treated as a domain name.
            var contextType = workgroupOrDomain.EqualsIgnoringCase(Environment.MachineName)
                ? ContextType.Machine
                : ContextType.Domain;
            try
            {
                using var context = new PrincipalContext(contextType, workgroupOrDomain);
                return context.ValidateCredentials(username, password);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking Windows user {user}", username);
                return false;
            }
        }

        [Authorize]
        [HttpPost("")]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            Response.ContentType = MediaTypes.ApplicationJson;
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
            var data = _globalAppSettings
                .GetSnapshot()
                .GetDeploymentContent();
            // A missing document or server section is created empty, so the download always has a
            // server entry to carry the URL.
            data ??= new DeploymentFileDto();
            var server = data.Server ??= new ClientSettingsServerDto();
            if (server.Url == null)
            {
                server.Url = $"{Request.Scheme}://{Request.Host}";
            }

            data._override = "forbid";
            // The output uses camel-case names and indentation and omits null members, so unset
            // settings do not appear in the file.
            return Json(data, new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }
    }
}
