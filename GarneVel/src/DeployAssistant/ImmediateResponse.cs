/*
 * Progress callback that receives a decoded response string and returns an integer back to the RPC
 * callback.
 */
namespace DeployAssistant
{
    public delegate int ImmediateResponse(string progressResponse);
}
