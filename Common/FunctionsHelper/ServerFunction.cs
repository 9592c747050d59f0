/*
 * Base class for the server functions the host runs. The constructor fixes which function it is
 * and which message types it handles, and Start hands over to the subclass's OnStartup. Subclasses
 * supply message handling, stopping and disposal. Optional<T> records whether a value was given: a
 * default instance has HasValue false.
 */
using Common.Enum;
using Common.Model;

namespace Common.FunctionsHelper
{
    // Base of every server function: the host creates it, calls Start() and later Stop().
    public abstract class ServerFunction
    {
        protected ServerFunction(Functions function, MsgType[] msgTypes)
        {
            Function = function;
            // A null array becomes empty, so MsgTypes is never null.
            MsgTypes = msgTypes ?? new MsgType[0];
        }

        public Functions Function { get; }
        public MsgType[] MsgTypes { get; }

        public void Start()
        {
            OnStartup();
        }

        protected abstract void OnStartup();
        protected abstract void IncomingMsg(MsgModels msg);
        public abstract void Stop();
        protected abstract void dispose();
    }

    public readonly struct Optional<T>
    {
        public Optional(T value)
        {
            Value = value;
            HasValue = true;
        }

        public T Value { get; }
        public bool HasValue { get; }
    }
}
