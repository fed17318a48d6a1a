// Stand-in for Unity.Services.Core: the services are up from the start (nothing to reach over the network).
namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Initialized = 2
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State => ServicesInitializationState.Initialized;
    }
}
