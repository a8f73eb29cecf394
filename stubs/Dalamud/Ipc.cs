// Stand-in for the loader's inter-plug-in call gates (Dalamud.Plugin.Ipc).
namespace Dalamud.Plugin.Ipc
{
    using Dalamud.Plugin.Ipc.Exceptions;

    public interface ICallGateSubscriber<TRet>
    {
        TRet InvokeFunc();
        void Subscribe(Action action);
        void Unsubscribe(Action action);
    }

    public interface ICallGateProvider<TRet>
    {
        void RegisterFunc(Func<TRet> func);
        void UnregisterFunc();
        void SendMessage();
    }

    /// <summary>
    /// Every gate by name, shared by all plug-ins of one loader.
    /// </summary>
    public sealed class CallGates
    {
        private readonly Dictionary<string, CallGate> gates = new(StringComparer.Ordinal);

        internal CallGate Get(string name) => gates.TryGetValue(name, out var gate) ? gate : gates[name] = new CallGate();
        internal int SubscriberCount => gates.Values.Sum(gate => gate.Subscribers.Count);
    }

    internal sealed class CallGate
    {
        public Delegate? Func;
        public readonly List<Action> Subscribers = [];
    }

    internal sealed class CallGateChannel<TRet>(string name, CallGate gate) : ICallGateSubscriber<TRet>, ICallGateProvider<TRet>
    {
        /// <summary>
        /// Without a provider, or with one of another type, the call fails as in the loader.
        /// </summary>
        public TRet InvokeFunc() => gate.Func is Func<TRet> func ? func() : throw new IpcNotReadyError(name);
        public void Subscribe(Action action) => gate.Subscribers.Add(action);
        public void Unsubscribe(Action action) => gate.Subscribers.Remove(action);
        public void RegisterFunc(Func<TRet> func) => gate.Func = func;
        public void UnregisterFunc() => gate.Func = null;

        public void SendMessage()
        {
            foreach (var subscriber in gate.Subscribers.ToArray())
                subscriber();
        }
    }
}

namespace Dalamud.Plugin.Ipc.Exceptions
{
    public sealed class IpcNotReadyError(string name)
        : Exception($"IPC method {name} was not registered yet");
}
