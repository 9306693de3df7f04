/*
 * Holds a save file's bytes and splits them into pages for the save-state transfer, 4096 bytes
 * each by default. CurrentPage is set from outside: SaveStateTransferService advances it after
 * each page and loops while it is at most MaxPage. GetCurrentPageBytes returns the slice for the
 * current page.
 */
using System;

namespace HyperBoyCli.SaveStateTransfer.Model {
    internal class SaveStateTransmitFile {

        public int PageSize { get; set; }
        public string FilePath { get; }
        public string NameWithoutExtension { get; set; }
        public byte[] FileBytes { get; }
        public int Size => FileBytes.Length;
        public SaveStateTransferState State { get; set; }
        public int CurrentPage { get; set; }
        public int MaxPage => (int) (Math.Ceiling(Size / (double) PageSize) - 1);
        
        public SaveStateTransmitFile(string filePath, byte[] fileBytes) {
            FilePath = filePath;
            FileBytes = fileBytes;
            State = SaveStateTransferState.WaitingForClear;
            CurrentPage = 0;
            PageSize = 4096;
        }
        
        public byte[] GetCurrentPageBytes() {
            return GetPageBytes(CurrentPage, FileBytes);
        }

        private byte[] GetPageBytes(int page, byte[] sourceBytes) {
            var pageSize = GetCurrentPageSize(page);
            var pageBytes = new byte[pageSize];
            var pageOffset = page * PageSize;
            Array.Copy(
                sourceArray: sourceBytes,
                sourceIndex: pageOffset,
                destinationArray: pageBytes,
                destinationIndex: 0,
                length: pageSize);
            return pageBytes;
        }

        private int GetCurrentPageSize(int page) {
            if (page == MaxPage) {
                // The last page takes what remains; for a 32768-byte save, MaxPage is 7 and every
                // page, the last included, is 4096 bytes.
                return Size - (page * PageSize);
            }
            return PageSize;
        }
    }
}
