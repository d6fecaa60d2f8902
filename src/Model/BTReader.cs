/*
 * A mutable record for one reader row in the list: name, firmware version, registration state,
 * device instance id, HID flag and selection flag. Clone builds a new instance from the same six
 * values. The view model swaps rows for clones so that the collection reports a replacement.
 */
using System;

namespace BluetoothReaderManagementTool.Model
{
    public class BTReader : ICloneable
    {
        public enum State
        {
            /// <summary>
            /// Online is 0 and the others follow in order, so Offline is 1 and NotRegistered is 2.
            /// </summary>
            Online = 0,
            Offline,
            NotRegistered
        }

        public BTReader(string name, string fwVersion, State status, string instanceId, bool isHid, bool selected)
        {
            this.Name = name;
            this.FwVersion = fwVersion;
            this.Status = status;
            this.InstanceId = instanceId;
            this.IsHid = isHid;
            this.Selected = selected;
        }

        public string Name { get; set; }

        public string FwVersion { get; set; }

        public State Status { get; set; }

        public string InstanceId { get; set; }

        public bool IsHid { get; set; }

        public bool Selected { get; set; }

        /// <summary>
        /// Every property is a string, enum or bool, so the clone shares no mutable state with the
        /// source.
        /// </summary>
        public object Clone()
        {
            return new BTReader(this.Name, this.FwVersion, this.Status, this.InstanceId, this.IsHid, this.Selected);
        }

    }
}
