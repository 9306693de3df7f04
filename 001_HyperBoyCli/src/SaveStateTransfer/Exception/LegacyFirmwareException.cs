/*
 * Exception thrown when the device reports no firmware version or "1.0".
 */
using System;

namespace HyperBoyCli.SaveStateTransfer.Exception {
    class LegacyFirmwareException : System.Exception {
        public LegacyFirmwareException() {
        }
    }
}
