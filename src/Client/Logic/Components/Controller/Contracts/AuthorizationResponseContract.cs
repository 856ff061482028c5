namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Carries the raw authorization token that TokenParser.ParseAuthorizationData decodes into
    /// claims.
    /// </summary>
    public class AuthorizationResponseContract
    {
        public string AuthorizationToken { get; set; }
    }
}
