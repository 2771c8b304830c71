/*
 * The link between a driver and a cloud account: the callbacks through which it reports console
 * lines, errors, a refused token and its devices (onAdd, onUpdate, bracketed by onBegin and
 * onEnd), and its link state.
 */
namespace SOLNOTEC.BaseClass;

using System;

public abstract class SOLNOTECBaseActions : IDisposable
{
    /// <summary>
    /// Requests are sent asynchronously and waited for.
    /// </summary>
    public const bool LINK_ASYNCHRONOUS = true;

    public Action<string>             onConsole;
    public Action<string, Exception>  onException;
    public Action<string>             onError;
    public Action                     onInvalidToken;
    public Action<SOLNOTECBaseDevice> onAdd;
    public Action<SOLNOTECBaseDevice> onUpdate;
    public Action                     onBegin;
    public Action                     onEnd;

    public bool isOnline        { get; set; }
    public bool isLinked        { get; set; }
    public int  pollingSeconds  { get; set; }

    public abstract void Dispose();
}
