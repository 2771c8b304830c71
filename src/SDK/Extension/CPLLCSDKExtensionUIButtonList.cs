/*
 * A list of buttons on a device's user interface: number buttons named after item, with ids from
 * firstId. The interlock list keeps exactly one of them, or one mode, as Current.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        public string coverType { get; }
        /// <summary>
        /// Button id to label.
        /// </summary>
        public Dictionary<int, string> buttons { get; }

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
        {
            this.owner = owner;
            this.coverType = coverType;
            buttons = Enumerable.Range(1, number).ToDictionary(n => firstId + n, n => $"{item} {n}");
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public string Current { get; private set; } = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
            : base(owner, coverType, firstId, item, number) { }

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
        }
    }
}
