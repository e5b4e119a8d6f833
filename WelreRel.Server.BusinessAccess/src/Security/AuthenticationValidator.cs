using System;
using System.Text;
using WelreRel.Common;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection;

namespace WelreRel.Server.BusinessAccess.Security
{
	public static class AuthenticationValidator
	{
		/// <summary>
		/// Validates the given username and password against the registered credentials.
		/// If no credentials are registered the username user and the password pass values are used as default.
		/// </summary>
		/// <param name="userName">Username.</param>
		/// <param name="password">Password.</param>
		/// <returns>True if the username and password authentication was successful.</returns>
		public static bool Validate(string userName, string password)
		{
			string username, pass;

			var setUser = BusinessInstances.SystemSetting.GetSystemSettingByName("RESTUser");
			var setPass = BusinessInstances.SystemSetting.GetSystemSettingByName("RESTPass");

			if (setUser == null || setUser.Value == null || string.IsNullOrEmpty(setUser.Value.ToString()))
			{
				LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__AUTHENTICATION, "Invalid user/pass state. Defaulting to user/pass");
				username = "user";
				pass = "pass";
			}
			else if (setPass == null || setPass.Value == null || string.IsNullOrEmpty(setPass.Value.ToString()))
			{
				username = "user";
				pass = "pass";
				LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__AUTHENTICATION, "Invalid user/pass. Defaulting to user/pass");
			}
			else
			{
				username = setUser.Value.ToString();
				pass = setPass.Value.ToString();
			}

			if (userName != username || password != pass)
			{
				var msg = string.Format("Invalid username ({0}) or password.", username);
				LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__AUTHENTICATION, msg);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Validates the given Authorization header value against the registered credentials.
		/// </summary>
		/// <param name="auth">Authorization header to validate.</param>
		/// <returns>True if the Authorization header value was valid.</returns>
		public static bool ValidateByBasicAuthenticationHeaderValue(string auth)
		{
			if (auth != null)
				if (auth.StartsWith("Basic "))
				{
					try
					{
						var encodedUserPass = auth.Substring("Basic ".Length);
						var decodedUserPass = Encoding.UTF8.GetString(Convert.FromBase64String(encodedUserPass));
						var split = decodedUserPass.Split(new[] { ':' }, 2);

						string userName = split[0];
						string password = split[1];

						return Validate(userName, password);
					}
					catch (Exception ex)
					{
						LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__AUTHENTICATION, 
							string.Format("Failed authentication. Error: {0}", LogHelper.BuildExceptionString(ex)));
						return false;
					}
				}

			return false;
		}
	}
}
