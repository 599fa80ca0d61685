// Stand-in for Windows' Bluetooth stack behind the Windows Runtime API, which these machines lack:
// only the members that Pair calls. The devices in range are the lines of the file that
// PAIR_DEVICES names: <hexAddress> <PIN> [<protection level of its bond>]. Bonds are written back.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// Has no Started or Canceled member, unlike the Windows Runtime enum, and its numeric values
    /// differ.
    /// </summary>
    public enum AsyncStatus { Completed, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
    }

    /// <summary>Runs on another thread; Completed fires when it ends, or at once if it has ended.</summary>
    internal class Operation<T> : IAsyncOperation<T>
    {
        readonly Task<T> task;
        AsyncOperationCompletedHandler<T> completed;

        public Operation(Func<T> work) { task = Task.Run(work); }

        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            // Each assignment adds another continuation, so every handler ever set runs; the
            // Windows Runtime lets Completed be set only once and throws on a second assignment.
            set
            {
                completed = value;
                task.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed));
            }
        }

        public T GetResults()
        {
            if (task.IsFaulted) throw task.Exception.InnerException;
            return task.Result;
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice
    {
        public DeviceInformation DeviceInformation { get; private set; }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new Operation<BluetoothLEDevice>(() =>
            {
                string[] fields = Find(bluetoothAddress, null);
                if (fields == null) return null;
                var pairing = new DeviceInformationPairing { Address = bluetoothAddress, Pin = fields[1] };
                if (fields.Length > 2) pairing.ProtectionLevel = (DevicePairingProtectionLevel)Enum.Parse(typeof(DevicePairingProtectionLevel), fields[2]);
                return new BluetoothLEDevice { DeviceInformation = new DeviceInformation { Pairing = pairing } };
            });
        }

        /// <summary>The device's fields in the file, null when absent; a bond given is stored as its own.</summary>
        internal static string[] Find(ulong address, DevicePairingProtectionLevel? bond)
        {
            string path = Environment.GetEnvironmentVariable("PAIR_DEVICES");
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            for (int i = 0; i < lines.Length; i++)
            {
                string[] fields = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2 || Convert.ToUInt64(fields[0], 16) != address) continue;
                if (bond != null)
                {
                    lines[i] = fields[0] + " " + fields[1] + (bond == DevicePairingProtectionLevel.None ? "" : " " + bond);
                    File.WriteAllLines(path, lines);
                }
                return fields;
            }
            return null;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    using Windows.Devices.Bluetooth;

    /// <summary>
    /// Not a flags enum here and ProvidePin is zero, whereas the Windows Runtime enum is flags with
    /// None as zero; PairAsync in this stub compares the value whole.
    /// </summary>
    public enum DevicePairingKinds { ProvidePin, ConfirmPinMatch, DisplayPin }

    /// <summary>
    /// Lacks the Windows Runtime members Default and Encryption.
    /// </summary>
    public enum DevicePairingProtectionLevel { None, EncryptionAndAuthentication }

    public enum DevicePairingResultStatus { Paired, AuthenticationFailure }

    public class DevicePairingResult { public DevicePairingResultStatus Status { get; internal set; } }

    public class DeviceUnpairingResult { }

    public class DeviceInformation { public DeviceInformationPairing Pairing { get; internal set; } }

    public class DeviceInformationPairing
    {
        internal ulong Address;
        internal string Pin;

        public bool IsPaired { get { return ProtectionLevel != DevicePairingProtectionLevel.None; } }
        public DevicePairingProtectionLevel ProtectionLevel { get; internal set; }
        public DeviceInformationCustomPairing Custom { get { return new DeviceInformationCustomPairing { pairing = this }; } }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            return new Operation<DeviceUnpairingResult>(() =>
            {
                BluetoothLEDevice.Find(Address, DevicePairingProtectionLevel.None);
                return new DeviceUnpairingResult();
            });
        }
    }

    public class DeviceInformationCustomPairing
    {
        internal DeviceInformationPairing pairing;

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>Asks the handler for the kind given; only the device's PIN makes the bond.</summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        {
            return new Operation<DevicePairingResult>(() =>
            {
                var e = new DevicePairingRequestedEventArgs { PairingKind = pairingKindsSupported };
                if (pairingKindsSupported != DevicePairingKinds.ProvidePin) e.Pin = pairing.Pin;
                if (PairingRequested != null) PairingRequested(this, e);
                bool paired = e.Accepted == pairing.Pin;
                if (paired) BluetoothLEDevice.Find(pairing.Address, minProtectionLevel);
                return new DevicePairingResult { Status = paired ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.AuthenticationFailure };
            });
        }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal string Accepted;

        public DevicePairingKinds PairingKind { get; internal set; }
        public string Pin { get; internal set; }

        public void Accept() { Accepted = Pin; }
        public void Accept(string pin) { Accepted = pin; }
    }
}
