/*
 * Lists the stages a client's connection to the server can be in.
 */
namespace EltaTia.Net.Client {
    public enum ConnectionStage {
        Connecting,
        LoadingData,
        Ready,
        Rejected,
        Closed
    }
}
