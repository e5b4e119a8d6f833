/*
 * Checks the username and password on incoming REST calls. Callers whose remote IP appears in the
 * anonymousRestRequestOriginatorAddresses config list skip the check entirely. Every other caller
 * is passed to AuthenticationValidator. A rejected login throws SecurityTokenException with
 * HttpStatusCode.Unauthorized stored in its Data. The address list is read from configuration on
 * first use and cached for the life of the validator instance.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Security;

namespace WelreRel.Server.RESTServices
{
    /// <summary>
    /// Overrides the built-in username/password validator.
    /// </summary>
    public class RESTUserPassValidator : UserNamePasswordValidator
    {
        #region Fields
        private string[] _anonymousRestRequestOriginatorAddresses;
        #endregion

        #region Methods

        public override void Validate(string userName, string password)
        {
            if (IsAllowedAnonymousCaller)
                return;

            var isValid = AuthenticationValidator.Validate(userName, password);
            if (!isValid)
            {
                var e = new SecurityTokenException("Invalid username or password");
                // The status code rides in Exception.Data, so whatever handles the exception must
                // read that key to map it to 401.
                e.Data["HttpStatusCode"] = HttpStatusCode.Unauthorized;
                throw e;

            }
        }

        #endregion

        #region Auxiliary Methods

        private bool IsAllowedAnonymousCaller
        {
            get
            {
                try
                {
                    // Any exception here, such as a missing OperationContext or remote endpoint
                    // property, makes the caller non-anonymous. The request then falls through to
                    // credential validation instead of failing.
                    return AnonymousRestRequestOriginatorAddresses.Contains(GetRequestorIp());
                }
                catch
                {
                    return false;
                }
            }
        }

        private string GetRequestorIp()
        {
            var context = OperationContext.Current;
            var properties = context.IncomingMessageProperties;
            var endpoint = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            // Returns the address text as the endpoint property reports it. A null context or
            // property throws here, and IsAllowedAnonymousCaller catches it.
            return endpoint.Address;
        }

        #endregion

        #region Properties

        private string[] AnonymousRestRequestOriginatorAddresses
        {
            get
            {
                if (_anonymousRestRequestOriginatorAddresses == null)
                {
                    try
                    {
                        var config = ConfigHelper.GetSection("welreRel.server/welreRel.server.serviceLayer");
                        var anonymousRestRequestOriginatorAddresses = config.GetValue("anonymousRestRequestOriginatorAddresses");
                        // An empty or missing setting, or any config read failure, caches an empty
                        // list. Configuration is then not re-read by this instance.
                        if (string.IsNullOrEmpty(anonymousRestRequestOriginatorAddresses))
                        {
                            _anonymousRestRequestOriginatorAddresses = new string[0];
                        }
                        else
                        {
                            // Entries are split on commas without trimming, so Contains matches
                            // only addresses written exactly as they appear between commas, with
                            // no surrounding spaces.
                            _anonymousRestRequestOriginatorAddresses = anonymousRestRequestOriginatorAddresses.Split(',');
                        }
                    }
                    catch
                    {
                        _anonymousRestRequestOriginatorAddresses = new string[0];
                    }
                }
                return _anonymousRestRequestOriginatorAddresses;
            }
        }
        #endregion
    }

}
