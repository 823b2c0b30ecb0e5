/*
 * A requester creates close requests, each with a completion action and an IInvoker, and listeners
 * answer each request with Allow or Cancel.
 */
namespace Peldevio.Konfig
{
    public interface ICloseRequester
    {
        ICloseRequest Request( System.Action aComplete, IInvoker aInvoker );
        void AddListener( System.Action<ICloseRequest> aListener );
    }

    public interface ICloseRequest
    {
        bool IsComplete { get; }

        CloseResponse Response { get; }
        void SetResponse( CloseResponse aResponse );
    }
}
