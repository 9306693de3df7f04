/*
 * Exception thrown when a save file's extension or size is rejected.
 */
using System;

namespace HyperBoyCli.SaveStateTransfer.Exception {
    class InvalidSaveFileException : System.Exception {
        public InvalidSaveFileException() {
        }
    }
}
