/*
 * The device wrappers of the appliance, relay, button and button-list pairings.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {
    /// <summary>
    /// Shows only the base state (Name, Available); alert records an event whose name is "alert "
    /// plus the given name, so alert("leak") adds "alert leak" to Events, and it returns false,
    /// recording nothing, once the wrapper is disposed.
    /// </summary>
    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice {
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice appliance) : base(owner, appliance) { }

        public bool alert(string name) => raise("alert " + name);
    }

    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice {
        private readonly SOLNOTECRelayDevice relay;

        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay) : base(owner, relay) {
            this.relay = relay;
        }

        /// <summary>
        /// Runs inside update while the State lock is held.
        /// </summary>
        protected override void show() {
            State["On"] = relay.isOn ? "yes" : "no";
        }

        public bool deviceEvent(string name) => raise(name);
    }

    public class CPLLCSDKDeviceButton : CPLLCSDKDevice {
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice button) : base(owner, button) { }

        /// <summary>
        /// Copies the owner's Settings ui and coverType into State as they stand at this call;
        /// later changes to the settings show only after another call.
        /// </summary>
        public void establishProperties() {
            lock (State) {
                State["UI"] = getOwner().Settings.ui;
                State["Cover"] = getOwner().Settings.coverType;
            }
        }

        /// <summary>
        /// The result of raise is dropped, so a press after Dispose fails without a sign.
        /// </summary>
        public void triggerEvent() => raise("pressed");
    }

    public abstract class CPLLCSDKDeviceButtonList : CPLLCSDKDevice {
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        private readonly SOLNOTECListButtonsDevice buttons;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) : base(owner, device) {
            buttons = device;
            // newList is abstract and called from this constructor, so the subclass override runs
            // before the subclass's own constructor body and may only rely on item and number.
            _list = newList(item, number);
        }

        public SOLNOTECListButtonsDevice device() => buttons;

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);
    }
}
