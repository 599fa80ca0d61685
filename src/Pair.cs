/*
 * Runs Windows' Bluetooth LE pairing from the command line and reports results on stdout as
 * KEY=VALUE lines. Main looks up the device by address, then either reports its bond state or runs
 * a custom pairing that requires encryption and authentication. During pairing, the
 * PairingRequested handler answers Windows' prompts from stdin. Wait turns every WinRT call into a
 * blocking call.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;

// Bluetooth-LE custom bond using Windows' own pairing agent.
//
// Modes:
//   Pair.exe --status <hexAddress>            bond state via Windows
//   Pair.exe --pair   <hexAddress>            custom bond; the PIN is
//       typed on stdin after AWAITING_PIN is printed.

internal class Pair
{
    /// <summary>
    /// Blocks until the Completed callback sets the event, then returns the results; GetResults
    /// rethrows a failed operation's error, which Main's catch turns into exit code 2.
    /// </summary>
    static T Wait<T>(IAsyncOperation<T> op)
    {
        var done = new ManualResetEventSlim(false);
        op.Completed = (_, __) => done.Set();
        done.Wait();
        return op.GetResults();
    }

    static void OnPairingRequested(DeviceInformationCustomPairing s, DevicePairingRequestedEventArgs e)
    {
        if (e.PairingKind == DevicePairingKinds.ProvidePin)
        {
            Console.WriteLine("AWAITING_PIN");
            // ReadLine returns null when stdin is closed, so an empty PIN is sent in that case.
            string pin = Console.ReadLine();
            e.Accept(pin == null ? "" : pin.Trim());
        }
        else if (e.PairingKind == DevicePairingKinds.ConfirmPinMatch)
        {
            e.Accept();
        }
        else if (e.PairingKind == DevicePairingKinds.DisplayPin)
        {
            Console.WriteLine("DISPLAY_PIN=" + e.Pin);
            e.Accept();
        }
        else
        {
            e.Accept();
        }
    }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length < 2) { Console.WriteLine("ERROR=usage: Pair.exe --status|--pair <hexAddress>"); return 2; }
            string mode = args[0];
            // Parsed as hexadecimal, so AABBCCDDEEFF gives 0xAABBCCDDEEFF; an invalid string
            // throws and ends with exit code 2.
            ulong address = Convert.ToUInt64(args[1], 16);

            var dev = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address));
            if (dev == null) { Console.WriteLine("STATUS=UNREACHABLE"); return 1; }
            var pairing = dev.DeviceInformation.Pairing;

            if (mode == "--status")
            {
                Console.WriteLine("IS_PAIRED=" + (pairing.IsPaired ? "true" : "false"));
                Console.WriteLine("PROTECTION=" + pairing.ProtectionLevel);
                return 0;
            }
            if (mode != "--pair") { Console.WriteLine("ERROR=unknown mode " + mode); return 2; }

            if (pairing.IsPaired)
            {
                Console.WriteLine("UNPAIRING_FIRST");
                Wait(pairing.UnpairAsync());
                // Re-resolve after unpairing.
                for (int i = 0; i < 5; i++)
                {
                    // Tries up to five times, 300 ms apart; if every lookup returns null, the old
                    // dev and pairing stay in use.
                    var d2 = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address));
                    if (d2 != null) { dev = d2; pairing = dev.DeviceInformation.Pairing; break; }
                    Thread.Sleep(300);
                }
            }

            var custom = pairing.Custom;
            // The handler is attached before PairAsync because Windows raises the request while
            // that call is running.
            custom.PairingRequested += OnPairingRequested;

            var result = Wait(custom.PairAsync(DevicePairingKinds.ProvidePin, DevicePairingProtectionLevel.EncryptionAndAuthentication));
            Console.WriteLine("PAIR_RESULT=" + result.Status);

            // The device is looked up again so the protection level reflects the new bond; a null
            // device here throws and ends with exit code 2.
            var final = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address)).DeviceInformation.Pairing;
            Console.WriteLine("PROTECTION=" + final.ProtectionLevel);
            // Exit code 1 means pairing finished with weaker protection than requested.
            return final.ProtectionLevel == DevicePairingProtectionLevel.EncryptionAndAuthentication ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERROR=" + ex.Message);
            return 2;
        }
    }
}
