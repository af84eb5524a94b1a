// Stand-in for the CMS host: the server messenger that a load-balanced site would replace.
namespace Umbraco.Core.Sync
{
    public interface IServerMessenger
    {
    }

    public class ServerMessengerResolver
    {
        private static readonly ServerMessengerResolver Instance = new ServerMessengerResolver();

        public static ServerMessengerResolver Current
        {
            get { return Instance; }
        }

        public IServerMessenger Messenger { get; private set; }

        public void SetServerMessenger(IServerMessenger messenger)
        {
            Messenger = messenger;
        }
    }
}
