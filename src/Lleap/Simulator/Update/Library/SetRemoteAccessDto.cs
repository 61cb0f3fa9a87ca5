/*
 * Carries a single password as the JSON body of the remote-access request.
 */
namespace Lleap.Simulator.Update.Library {
    public class SetRemoteAccessDto {
        public string Password { get; set; }
    }
}
