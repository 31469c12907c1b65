/*
 * Pairs a service attribute id with its element value. Both are set once in a constructor and
 * exposed only through getters, so an instance cannot be changed after it is built.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Serialization;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class ServiceAttribute
    {
        ServiceAttributeId id;
        ServiceElement value;

        public ServiceAttribute(ServiceAttributeId id, ServiceElement value)
        {
            this.id = id;
            this.value = value;
        }

        /// <summary>
        /// Casts the raw ushort straight to ServiceAttributeId, so ids with no named enum member
        /// are still accepted.
        /// </summary>
        public ServiceAttribute(ushort id, ServiceElement value)
            : this((ServiceAttributeId)id, value)
        {
        }

        public ServiceAttributeId Id
        {
            [DebuggerStepThrough]
            get { return id; }
        }

        public ServiceElement Value
        {
            [DebuggerStepThrough]
            get { return value; }
        }
    }
}
