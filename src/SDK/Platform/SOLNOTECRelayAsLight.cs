/*
 * Shows a relay as a non-dimmable on/off light. The constructor copies the relay's identity and
 * polling settings and takes a snapshot of its state with sync. Commands and polls are forwarded
 * straight to the relay.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform;

/**
 * Platform/Devices/Passthough Relay as Light
 */
public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
{
    private SOLNOTECRelayDevice relayDevice;
    public SOLNOTECRelayAsLight(
        SOLNOTECRelayDevice relay)
    {
        setRelay(relay);
        ID = relay.ID;
        Name = relay.Name;
        Manufacturer = relay.Manufacturer;
        Model = relay.Model;
        SerialNumber = relay.SerialNumber;
        Address = relay.Address;
        hasPolling = relay.hasPolling;
        pollingSeconds = relay.pollingSeconds;
        pollingMin = relay.pollingMin;
        pollingMax = relay.pollingMax;
        isDimmable = false;
        isInitialized = true;
        onConsole = relay.onConsole;
        // The light's state changes only when sync is called. The constructor calls it once, so
        // later relay changes need another sync.
        sync();
    }

    public SOLNOTECRelayDevice Relay => relayDevice;
    private void setRelay(SOLNOTECRelayDevice value)
    {
        relayDevice = value;
    }

    public void sync()
    {
        onConsole?.Invoke($"9b97a0d336d-1{Relay.Name}' on '{Relay.isOn}'");
        
        Name = Relay.Name;
        isOn = Relay.isOn;
        isAvailable = Relay.isAvailable;
        // The level mirrors the on state: 1 when on, 0 when off.
        I = Relay.isOn ? 1d : 0d;
    }

    public override void setOn()
    {
        onConsole?.Invoke("9b97a0d336d-2" + Name);
        Relay.setOn();
    }

    public override void setOff()
    {
        onConsole?.Invoke("9b97a0d336d-3" + Name);
        Relay.setOff();
    }

    public override void setI()
    {
        onConsole?.Invoke($"9b97a0d336d-4{Name}' with '{I}'");
        
        // Any positive level switches the relay on. For example, 0.4 gives setOn, and 0 or a
        // negative value gives setOff.
        if (I > 0)
        {
            Relay.setOn();
        }
        else
        {
            Relay.setOff();
        }
    }

    public override void pollingUpdate()
    {
        onConsole?.Invoke("9b97a0d336d-5" + Name);
        Relay.pollingUpdate();
    }
}
