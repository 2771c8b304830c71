/*
 * Exposes a mode-selection button list: newList supplies an interlock list, and Current and
 * setMode forward to the inherited _list only when it is of that interlock type, so reads fall
 * back to an empty string and writes do nothing otherwise. Each mode change and each list creation
 * is first reported through onConsole when a handler is attached.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {
    /// <summary>
    /// Defines the <see cref="CPLLCSDKDeviceListInterlock" />
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList {
        /// <summary>
        /// Gets the Current
        /// </summary>
        public string Current {
            get {
                // The type test also fails for a null _list, which then yields the empty string
                // below.
                if (_list is CPLLCSDKExtensionUIListInterlock list)
                    return list.Current ?? string.Empty;
                return string.Empty;
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="CPLLCSDKDeviceListInterlock"/> class.
        /// </summary>
        /// <param name="owner">The owner<see cref="ICPLLCOwner"/></param>
        /// <param name="device">The device<see cref="SOLNOTECListButtonsDevice"/></param>
        /// <param name="item">The item<see cref="string"/></param>
        /// <param name="number">The number<see cref="int"/></param>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number) { }

        /// <summary>
        /// Sets the mode
        /// </summary>
        /// <param name="mode">The mode<see cref="string"/></param>
        public void setMode(string mode) {
            onConsole?.Invoke($"SDK setMode to {parent().Name}, mode = {mode}");
            // The mode is logged even when no interlock list exists to apply it.
            if (_list is CPLLCSDKExtensionUIListInterlock list)
                list.setMode(mode);
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            onConsole?.Invoke($"SDK.Device create List: device.Name {parent().Name}, item {item}, number {number}");
            // The list takes its cover type from the device, while item and number are passed
            // through unchanged.
            return new CPLLCSDKExtensionUIListInterlock(getOwner(), device().coverType, 100, item, number);
        }
    }
}
