/*
 * Declares starting and stopping a persistent server connection.
 */
namespace CrewConnection.Droid.Services
{
    public interface IKeepConnectionToServer
    {
        void KeepConnectionToServer();

        void StopConnectionToServer();
    }
}
