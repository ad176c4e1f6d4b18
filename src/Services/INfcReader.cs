/*
 * Defines an NFC reader contract that reports availability, raises TagDetected with a string per
 * tag, and can open NFC settings.
 */
using System;

namespace TaxiDriverApp.Services
{
    public enum NfcAvailability { Ready, Disabled, NotSupported }

    public interface INfcReader
    {
        NfcAvailability GetAvailability();

        event EventHandler<string> TagDetected;

        void StartListening();
        void StopListening();
        void OpenNfcSettings();
    }
}
