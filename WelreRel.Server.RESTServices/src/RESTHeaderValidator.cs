using System;
using System.ServiceModel.Web;
using System.Text;
using WelreRel.Common.Helpers;
using WelreRel.Common.REST;

namespace WelreRel.Server.RESTServices
{
	/// <summary>
	/// Static helpers that decide whether an HTTP basic authentication header carries a valid user
	/// name and password.
	/// </summary>
	public static class RESTHeaderValidator
	{

		/// <summary>
		/// Determines if the current REST header authentications
		/// </summary>
		/// <returns>true if the attempted user name and password combination are valid, false if they are not</returns>
		public static bool ValidateByBasicAuthenticationHeaders()
		{
			// Needs a live WCF operation, because WebOperationContext.Current is null outside one.
			var headers = WebOperationContext.Current.IncomingRequest.Headers;
			var auth = headers[System.Net.HttpRequestHeader.Authorization];

			return ValidateByBasicAuthenticationHeaderValue(auth);
		}

		/// <summary>
		/// Takes the raw header value. Null, a value not starting with "Basic " (case and the
		/// single space matter), one that is not base64 or one without a colon all give false.
		/// </summary>
		public static bool ValidateByBasicAuthenticationHeaderValue(String auth)
		{
			if (auth != null)
			{
				// Check that basic auth header is there and starts with correct word "Basic!
				if (auth.StartsWith("Basic "))
				{
					// The validator reports rejection by throwing, so any exception here, a header
					// that is not base64 included, counts as a failed login and is logged as a
					// warning.
					try
					{
						// Retrive base64 username:password, strip the word, and decode it. 
						byte[] encodedBytes = Convert.FromBase64String(auth.Substring("Basic ".Length));
						string retrievedUserPass = Encoding.UTF8.GetString(encodedBytes);
						// The split is limited to two parts so a password containing colons stays
						// whole, e.g. "bob:a:b" gives user "bob" and password "a:b".
						var tokens = retrievedUserPass.Split(new Char[] { ':' }, 2);
						if (tokens.Length < 2)
							return false;
						string retrievedUsername = tokens[0];
						string retrievedPassword = tokens[1];

						new RESTUserPassValidator().Validate(retrievedUsername, retrievedPassword);
					}
					catch(Exception ex)
					{
						LogHelper.Logger.LogWarning("RESTServices - Service Request", string.Format("Failed authentication. Error: {0}", LogHelper.BuildExceptionString(ex)));
						return false;
					}

					return true;
				}
			}

			return false;
		}
	}
}
