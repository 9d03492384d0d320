/*
 * Keys for the per-store connection values read and written through IFortnoxStateService.
 */
namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    /// <summary>
    /// Names of the stored connection state values
    /// </summary>
    public static class FortnoxStateNames
    {
        public const string AccessToken = "AccessToken";
        public const string RefreshToken = "RefreshToken";
        public const string AccessTokenExpiresOnUtc = "AccessTokenExpiresOnUtc";
        public const string RefreshTokenIssuedOnUtc = "RefreshTokenIssuedOnUtc";
        public const string GrantedScopes = "GrantedScopes";
        public const string ConnectionError = "ConnectionError";
        /// <summary>
        /// A prefix, not a full key: callers append a suffix after the trailing dot to form one key
        /// per checked item.
        /// </summary>
        public const string LastStatusCheckPrefix = "LastStatusCheck.";
        public const string ImportedFromSettings = "ImportedFromSettings";
        /// <summary>
        /// When the plugin was first used (store 0); the licence's trial period is counted from it
        /// </summary>
        public const string TrialStartedOnUtc = "TrialStartedOnUtc";
        public const string AuthorizationCode = "AuthorizationCode";
        public const string BaseUrl = "BaseUrl";
    }
}
