/*
 * Splits a byte array into fixed-size pages for a paged transfer and tracks the page to send next
 * and a transfer state. The page size defaults to 4096 and drops to 1024 once SetFirmwareVersion
 * sees "1.0". MaxPage and every page slice derive from PageSize, so set it before paging.
 * IncreaseCurrentPage steps past pages made only of 0xFF bytes. IsDataInPageEqual compares one
 * page of FileBytes with the same slice of another array.
 */
using System;
using System.Linq;
using HyperBoyCli.FlashTransfer.Model;

namespace HyperBoyCli.FlashTransfer.Service {
    class FlashTransferFile {
        public int PageSize { get; set; }
        public bool IsLegacyFirmware { get; set; }
        public string FilePath { get; }
        public string NameWithoutExtension { get; set; }
        public byte[] FileBytes { get; }
        public int Size => FileBytes.Length;
        public FlashTransferState State { get; set; }
        public int CurrentPage { get; private set; }
        /// <summary>
        /// Zero-based index of the last page: 10000 bytes at 4096 per page give ceil(2.44) - 1 = 2.
        /// </summary>
        public int MaxPage => (int) (Math.Ceiling(Size / (double) PageSize) - 1);
        public FlashTransferFile(string filePath, byte[] fileBytes) {
            FilePath = filePath;
            FileBytes = fileBytes;
            State = FlashTransferState.WaitingForClear;
            CurrentPage = 0;
            IsLegacyFirmware = false;
            PageSize = 4096;
        }

        public void SetFirmwareVersion(string firmwareVersion) {
            IsLegacyFirmware = firmwareVersion == "1.0";
            PageSize = IsLegacyFirmware ? 1024 : 4096;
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

        public void IncreaseCurrentPage() {
            CurrentPage++;
            // Pages holding only 0xFF are skipped, so CurrentPage can end at MaxPage + 1, one past
            // the last page.
            while (CurrentPage <= MaxPage && IsCurrentPageEmpty()) {
                CurrentPage++;
            }
        }

        public bool IsCurrentPageEmpty() {
            var currentPageBytes = GetCurrentPageBytes();
            return currentPageBytes.All(x => x == 0xFF);
        }

        /// <summary>
        /// Returns true when the page matches in both arrays. The transferred array must be at
        /// least as long as FileBytes.
        /// </summary>
        public bool IsDataInPageEqual(byte[] transferredFile, int page) {
            var thisPage = GetPageBytes(page, FileBytes);
            // The slice bounds come from the size of FileBytes, not from the size of
            // transferredFile.
            var readPage = GetPageBytes(page, transferredFile);
            return thisPage.SequenceEqual(readPage);
        }

        private int GetCurrentPageSize(int page) {
            if (page == MaxPage) {
                // The last page holds the remainder: 10000 - 2 * 4096 = 1808 bytes.
                return Size - (page * PageSize);
            }
            return PageSize;
        }
    }
}
