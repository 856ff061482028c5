/*
 * Reads a 406 answer's JSON body into Message. The default matching is case-sensitive, so the key
 * must be "Message"; invalid JSON throws JsonException.
 */
using System.Text.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    public class NotAcceptableRestErrorContract
    {
        public string Message { get; set; }

        public static NotAcceptableRestErrorContract FromBody(string body)
        {
            return JsonSerializer.Deserialize<NotAcceptableRestErrorContract>(body);
        }
    }
}
