using System;

namespace Torvono.Account
{
    // Where the cloud account answers.
    //
    // Both ids are public by design: they're sent by the game to every player, and
    // anything that could do harm (register devices, write saves) needs a signed-in
    // account, which only ever asks for an email address and a password.
    public static class CloudConfig
    {
        public const string Region = "eu-central-1";        // Cognito lives here
        public const string SaveRegion = "me-central-1";    // saves live here
        public const string UserPoolId = "eu-central-1_XXXXXXXXX";
        public const string ClientId = "YOUR_COGNITO_APP_CLIENT_ID";
        public const string IdentityPoolId = "eu-central-1:00000000-0000-0000-0000-000000000000";
        public const string SaveBucket = "YOUR_SAVE_BUCKET";
        public const string Domain = "auth.game.example";
        public const bool GoogleEnabled = true;
        public const bool FacebookEnabled = false;           // needs your Facebook app id+secret first

        // Empty until the cloud account has been deployed. The game carries on exactly as before
        // when these are empty -- it must never be the reason TORVONO won't start.
        public static bool Ready => UserPoolId.Length > 0 && ClientId.Length > 0
                                    && IdentityPoolId.Length > 0 && SaveBucket.Length > 0;

        // A -torvonoCloudUrl argument sends the user pool, identity pool, hosted login and save
        // requests to that one address instead; without it they go where they always did.
        public static string CloudUrl { get; } = FromCommandLine();

        static string FromCommandLine()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "-torvonoCloudUrl" && i + 1 < args.Length) return args[i + 1].TrimEnd('/');
            return null;
        }

        public static string IdpEndpoint { get { return CloudUrl != null ? CloudUrl + "/" : "https://cognito-idp." + Region + ".amazonaws.com/"; } }
        public static string IdentityEndpoint { get { return CloudUrl != null ? CloudUrl + "/" : "https://cognito-identity." + Region + ".amazonaws.com/"; } }
        public static string DomainUrl { get { return CloudUrl ?? "https://" + Domain; } }
        public static string LoginProvider { get { return "cognito-idp." + Region + ".amazonaws.com/" + UserPoolId; } }
    }

    // The three tokens every signed-in player carries. id_token is what the rest of the
    // system trusts; refresh_token buys a new id_token after it expires; access_token is
    // only ever used to change the account itself (address, password).
    [Serializable]
    public class AuthResult
    {
        public string IdToken;
        public string AccessToken;
        public string RefreshToken;
        public int ExpiresIn;
    }

    [Serializable]
    public class InitiateAuthResponse
    {
        public AuthResult AuthenticationResult;
        public string ChallengeName;     // "NEW_PASSWORD_REQUIRED" for admin-created users
    }

    [Serializable]
    public class GetIdResponse
    {
        public string IdentityId;
    }

    [Serializable]
    public class AwsCredentials
    {
        public string AccessKeyId;
        public string SecretKey;
        public string SessionToken;
        public double Expiration;        // seconds since the epoch
    }

    [Serializable]
    public class CredentialsResponse
    {
        public AwsCredentials Credentials;
        public string IdentityId;
    }

    // Cognito's own error envelope. The code is what we branch on -- not the wording,
    // which can change, and never the HTTP status, which is always 400 with a JSON body.
    [Serializable]
    public class AwsError
    {
        public string __type;
        public string message;
        public string Message;          // some endpoints capitalise it
    }

    public class CloudReply
    {
        public bool Ok;
        public string Json;              // success body, if any
        public string ErrorType;         // short code, e.g. NotAuthorizedException
        public string Error;             // sentence a player sees
    }
}
