/*
 * Turns a WPF drag-and-drop data object from Outlook into an Outlook MailItem through COM interop.
 * GetMailItemFromDrop picks between two routes. When RenPrivateMessages is present, it attaches to
 * Outlook and resolves the mail from the active explorer selection or from a message EntryID
 * parsed out of that format. When FileGroupDescriptorW and FileContents are present, it copies the
 * message bytes out of the native OLE data object into a temp file and opens that file with
 * OpenSharedItem. The native route declares its own data-object interface, FORMATETC and STGMEDIUM
 * so it can request FileContents by item index and storage medium. Failures end in
 * InvalidOperationException with guidance text, and the returned MailItem is a live COM reference
 * handed to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace LittleHelper
{
    public static class OutlookEmailExtractor
    {
        /// <summary>
        /// HRESULT that GetData returns when the requested format, index or medium is not offered.
        /// ExtractToTempFile starts hr at this value and retries only while GetData keeps returning
        /// it.
        /// </summary>
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);

        /// <summary>
        /// Hand-declared COM view of the native data object. Members are listed in vtable order
        /// because COM dispatches by slot, so reordering or removing one would call the wrong
        /// method. PreserveSig makes each method return its HRESULT instead of throwing, which lets
        /// ExtractToTempFile inspect the code and decide whether to retry.
        /// </summary>
        [ComImport]
        [Guid("0000010e-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IComDataObject
        {
            [PreserveSig]
            int GetData(ref FORMATETC format, out STGMEDIUM medium);

            [PreserveSig]
            int GetDataHere(ref FORMATETC format, ref STGMEDIUM medium);

            [PreserveSig]
            int QueryGetData(ref FORMATETC format);

            [PreserveSig]
            int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut);

            [PreserveSig]
            int SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release);

            [PreserveSig]
            int EnumFormatEtc(int direction, out IntPtr enumFormatEtc);

            [PreserveSig]
            int DAdvise(ref FORMATETC format, int advf, IntPtr advSink, out int connection);

            [PreserveSig]
            int DUnadvise(int connection);

            [PreserveSig]
            int EnumDAdvise(out IntPtr enumAdvise);
        }

        /// <summary>
        /// Mirrors the native FORMATETC field for field, and sequential layout keeps the marshalled
        /// order identical. lindex selects which item of a multi-item format is requested, and
        /// tymed states which storage media the caller accepts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FORMATETC
        {
            public short cfFormat;
            public IntPtr ptd;
            public DVASPECT dwAspect;
            public int lindex;
            public TYMED tymed;
        }

        /// <summary>
        /// Mirrors the native STGMEDIUM: unionmember holds an IStream pointer or an HGLOBAL handle
        /// depending on tymed, and pUnkForRelease is left for ReleaseStgMedium to honour when the
        /// medium is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STGMEDIUM
        {
            public TYMED tymed;
            public IntPtr unionmember;
            public IntPtr pUnkForRelease;
        }

        /// <summary>
        /// Only the aspect and media values this class requests are declared, and their numbers
        /// match the OLE constants because they are passed straight to native code.
        /// </summary>
        [Flags]
        private enum DVASPECT : int
        {
            DVASPECT_CONTENT = 1,
        }

        [Flags]
        private enum TYMED : int
        {
            TYMED_HGLOBAL = 1,
            TYMED_ISTREAM = 4,
        }

        /// <summary>
        /// Kernel32 memory calls used only to copy an HGLOBAL medium: GlobalSize gives the byte
        /// count, and GlobalLock gives a readable pointer that must be paired with GlobalUnlock.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalSize")]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        /// <summary>
        /// Frees whatever GetData handed back; ExtractToTempFile calls it in a finally block after
        /// each successful GetData.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

        // ─── Public entry point ──────────────────────────────────────────────

        public static bool IsOutlookEmail(System.Windows.IDataObject data)
            => data.GetDataPresent("RenPrivateMessages")
               || (data.GetDataPresent("FileGroupDescriptorW") && data.GetDataPresent("FileContents"));

        /// <summary>
        /// Tries the EntryID route first when RenPrivateMessages exists. A failure that
        /// IsOutlookComError recognises becomes a connection error. Any other exception from that
        /// route is swallowed, so the FileContents route can still be tried when its formats are
        /// present.
        /// </summary>
        public static Outlook.MailItem GetMailItemFromDrop(System.Windows.IDataObject data)
        {
            if (data.GetDataPresent("RenPrivateMessages"))
            {
                try
                {
                    return GetMailItemViaEntryId(data);
                }
                catch (System.Exception comEx)
                {
                    // RenPrivateMessages present but Outlook is not running — surface a helpful message.
                    if (IsOutlookComError(comEx))
                        throw new System.InvalidOperationException(
                            "Could not connect to Outlook. Please ensure Outlook is running and try again.\n\n" +
                            $"Detail: {comEx.Message}", comEx);
                }
            }

            // Check for the two formats FileGroupDescriptorW and FileContents and try
            // that path directly.  GetMailItemViaTempFile will attempt a .msg extraction and
            // fall back to an informative exception if it is blocked.
            if (data.GetDataPresent("FileGroupDescriptorW") && data.GetDataPresent("FileContents"))
                return GetMailItemViaTempFile(data);

            // Reached when neither route applies, or when the EntryID route failed with a non-COM
            // error and the FileContents formats are absent.
            throw new System.InvalidOperationException(
                "No supported Outlook email format found in drag data.\n\n" +
                "If you are using the New Outlook app, drag-drop to external applications is not supported. " +
                "Save the email as .msg first (File -> Save As in Outlook), then drop the file.");
        }

        // ─── Path A: RenPrivateMessages EntryID ──────────────────────────────

        private static Outlook.MailItem GetMailItemViaEntryId(System.Windows.IDataObject data)
        {
            // Outlook is attached before anything else, so a missing Outlook surfaces here as an
            // exception for GetMailItemFromDrop to classify.
            var outlookApp = GetOutlookApplication();

            // Best effort: if Outlook still has an active explorer selection, use it first.
            try
            {
                var explorer = outlookApp.ActiveExplorer();
                if (explorer?.Selection != null && explorer.Selection.Count > 0)
                {
                    // Selection is a COM collection indexed from 1. The first MailItem found is
                    // returned as is, without comparing it with the dragged data, and other item
                    // kinds are released before moving on.
                    for (int i = 1; i <= explorer.Selection.Count; i++)
                    {
                        object item = explorer.Selection[i];
                        if (item is Outlook.MailItem mailFromSelection)
                            return mailFromSelection;
                        Marshal.ReleaseComObject(item);
                    }
                }
            }
            catch
            {
                // Ignore and continue with EntryID path.
            }

            // Buffers shorter than 12 bytes are rejected up front; TryParseBlocks then checks each
            // length prefix on its own.
            byte[]? buf = GetRawBytes(data, "RenPrivateMessages");
            if (buf == null || buf.Length < 12)
                throw new InvalidOperationException("Selection was empty and RenPrivateMessages data is missing.");

            var nameSpace = outlookApp.GetNamespace("MAPI");

            // Only the second block, the message EntryID, is passed to GetItemFromID below.
            if (!TryParseBlocks(buf, out string? storeEntryIdHex, out string? msgEntryIdHex))
                throw new InvalidOperationException("Could not parse EntryID blocks from RenPrivateMessages.");

            // First try with store-scope.
            try
            {
                // Each store's StoreID is offered in turn. A lookup that throws or yields a
                // non-mail item moves on to the next store, and an error while enumerating Stores
                // itself skips to the unscoped lookup.
                foreach (Outlook.Store store in nameSpace.Stores)
                {
                    try
                    {
                        var byStore = nameSpace.GetItemFromID(msgEntryIdHex!, store.StoreID);
                        if (byStore is Outlook.MailItem mailByStore)
                            return mailByStore;
                        Marshal.ReleaseComObject(byStore);
                    }
                    catch
                    {
                        // Try next store.
                    }
                }
            }
            catch
            {
                // Continue with global lookup.
            }

            // Then try without store-scope.
            try
            {
                // Type.Missing omits the optional store argument, so the lookup runs without a
                // store hint.
                var globalItem = nameSpace.GetItemFromID(msgEntryIdHex!, Type.Missing);
                if (globalItem is Outlook.MailItem mailGlobal)
                    return mailGlobal;
                Marshal.ReleaseComObject(globalItem);
            }
            catch
            {
                // Fall through to standard exception.
            }

            throw new InvalidOperationException(
                "Could not resolve the dragged email.\n\n" +
                "Please save the email as .msg (File -> Save As in Outlook) and drop the saved file instead.");
        }

        /// <summary>
        /// Normalises the payload to a byte array. A byte[] is returned directly, a MemoryStream is
        /// copied with ToArray, and any other Stream is read from its current position to the end.
        /// Every other type, like a missing format, yields null.
        /// </summary>
        private static byte[]? GetRawBytes(System.Windows.IDataObject data, string format)
        {
            object? obj = data.GetData(format);
            if (obj == null) return null;
            if (obj is byte[] bytes) return bytes;
            if (obj is MemoryStream ms) return ms.ToArray();
            if (obj is Stream stream)
            {
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Parses two length-prefixed blocks: a 4-byte length read with BitConverter in machine
        /// byte order, then that many bytes rendered as uppercase hex without separators. Each
        /// length must be 1 to 4096 and fit in the buffer, or the method returns false. Example:
        /// prefix 3 followed by 0A 1B FF gives 0A1BFF. Bytes after the second block are ignored.
        /// </summary>
        private static bool TryParseBlocks(byte[] buf, out string? storeEntryIdHex, out string? msgEntryIdHex)
        {
            storeEntryIdHex = null;
            msgEntryIdHex = null;

            int pos = 0;

            if (pos + 4 > buf.Length) return false;
            int lenA = BitConverter.ToInt32(buf, pos);
            pos += 4;
            if (lenA <= 0 || lenA > 4096 || pos + lenA > buf.Length) return false;

            byte[] blockA = new byte[lenA];
            Array.Copy(buf, pos, blockA, 0, lenA);
            storeEntryIdHex = BitConverter.ToString(blockA).Replace("-", "");
            pos += lenA;

            if (pos + 4 > buf.Length) return false;
            int lenB = BitConverter.ToInt32(buf, pos);
            pos += 4;
            if (lenB <= 0 || lenB > 4096 || pos + lenB > buf.Length) return false;

            byte[] blockB = new byte[lenB];
            Array.Copy(buf, pos, blockB, 0, lenB);
            msgEntryIdHex = BitConverter.ToString(blockB).Replace("-", "");

            return true;
        }

        // ─── Path B: FileGroupDescriptorW + FileContents ─────────────────────

        // The inner COM IDataObject is obtained so GetData can be called with an
        // explicit FORMATETC. TYMED_ISTREAM is tried before TYMED_HGLOBAL.

        private static Outlook.MailItem GetMailItemViaTempFile(System.Windows.IDataObject data)
        {
            // The temp file is written before Outlook is contacted, so extraction errors propagate
            // unwrapped. Every failure inside the try, including the non-MailItem case thrown just
            // below, is rewrapped with the Failed to open .msg temp file prefix.
            string tempMsg = ExtractToTempFile(data);
            var nameSpace = GetOutlookApplication().GetNamespace("MAPI");
            try
            {
                object item = nameSpace.OpenSharedItem(tempMsg);
                if (item is Outlook.MailItem mail)
                    return mail;
                Marshal.ReleaseComObject(item);
                throw new InvalidOperationException("Temp file did not open as a MailItem.");
            }
            catch (System.Exception ex)
            {
                throw new InvalidOperationException("Failed to open .msg temp file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Requests FileContents for every candidate index under each medium in turn: IStream first
        /// across all indices, then HGLOBAL. The first payload that copies successfully is written
        /// to a temp file and its path is returned. Each failed request or copy adds a line to
        /// msgDetail, which becomes the message of the final exception.
        /// </summary>
        private static string ExtractToTempFile(System.Windows.IDataObject data)
        {
            var com = GetComDataObject(data);

            var (itemCount, names) = ReadFileGroupDescriptor(data);
            // FileContents is a registered clipboard format, so its numeric id is looked up at run
            // time and narrowed to the short that FORMATETC holds.
            short cfFileContents = (short)System.Windows.DataFormats.GetDataFormat("FileContents").Id;

            var msgDetail = new System.Collections.Generic.List<string>();
            var tryOrder = BuildIndexOrder(names, itemCount);
            TYMED[] tymeds = { TYMED.TYMED_ISTREAM, TYMED.TYMED_HGLOBAL };
            foreach (var tymed in tymeds)
            {
                foreach (int lindex in tryOrder)
                {
                    var fmt = new FORMATETC
                    {
                        cfFormat = cfFileContents,
                        ptd = IntPtr.Zero,
                        dwAspect = DVASPECT.DVASPECT_CONTENT,
                        lindex = lindex,
                        tymed = tymed,
                    };

                    int hr = DV_E_FORMATETC;
                    STGMEDIUM medium = default;
                    // Up to three calls, with a 300 ms pause before the second and third. Only
                    // DV_E_FORMATETC triggers another attempt; success or any other code ends the
                    // loop at once, so each index and medium pair waits at most 600 ms.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        if (attempt > 0)
                            System.Threading.Thread.Sleep(300);
                        hr = com.GetData(ref fmt, out medium);
                        if (hr == 0 || hr != DV_E_FORMATETC)
                            break;
                    }

                    if (hr == 0)
                    {
                        // The descriptor name is used when the index is in range and the name
                        // survived ReadFileGroupDescriptor's checks. Index -1 or a blank name
                        // falls back to email_ followed by the local date and time in
                        // yyyyMMdd_HHmmss form, plus .msg.
                        string attachName = (lindex >= 0 && lindex < names.Count
                            && !string.IsNullOrWhiteSpace(names[lindex]))
                                ? names[lindex]
                                : $"email_{DateTime.Now:yyyyMMdd_HHmmss}.msg";
                        if (attachName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                            attachName = $"email_{DateTime.Now:yyyyMMdd_HHmmss}.msg";
                        // The file goes directly under the user's temp folder, and File.Create
                        // overwrites an existing file of the same name.
                        string tempPath = Path.Combine(Path.GetTempPath(), SanitizeFileName(attachName));

                        // The finally releases the medium on success too, after the return value
                        // is set. A failed copy is logged, and the loop moves on to the next
                        // index.
                        try
                        {
                            using var dest = File.Create(tempPath);
                            CopyStgMediumToStream(medium, dest);
                            return tempPath;
                        }
                        catch (System.Exception ex)
                        {
                            msgDetail.Add($"lindex={lindex} {tymed}: {ex.Message}");
                        }
                        finally
                        {
                            ReleaseStgMedium(ref medium);
                        }
                    }
                    else
                    {
                        // The HRESULT is logged as eight hex digits alongside the index and
                        // medium.
                        msgDetail.Add($"lindex={lindex} {tymed}: 0x{hr:X8}");
                    }
                }
            }

            throw new InvalidOperationException(
                "FileContents extraction failed (Exchange Online blocks this path):\n" +
                string.Join("\n", msgDetail));
        }

        // layout: [UINT cItems (4)] + cItems * sizeof(FILEDESCRIPTORW)
        // FILEDESCRIPTORW size = 592 bytes, cFileName at offset 72, up to 520 bytes.
        private static (int Count, List<string> Names) ReadFileGroupDescriptor(System.Windows.IDataObject data)
        {
            // Returns the declared item count with one name per item. The count defaults to 1 with
            // no names when the format is absent or shorter than 4 bytes, and a count outside 1 to
            // 64 is also treated as 1.
            var names = new List<string>();

            byte[]? buf = GetRawBytes(data, "FileGroupDescriptorW");
            if (buf == null || buf.Length < 4)
                return (1, names);

            int count = BitConverter.ToInt32(buf, 0);
            if (count <= 0 || count > 64) count = 1;

            for (int i = 0; i < count; i++)
            {
                // Example: item 1's name starts at 4 + 592 + 72 = 668. A name whose start lies
                // past the buffer becomes an empty entry, so names stays aligned with item
                // indices.
                int off = 4 + (i * 592) + 72;
                if (off + 2 > buf.Length) { names.Add(""); continue; }

                // At most 260 UTF-16 characters are decoded and trailing NULs dropped. Names
                // shorter than 3 characters, or containing control or invalid file-name
                // characters, are stored as empty strings.
                int maxBytes = Math.Min(260 * 2, buf.Length - off);
                string name = System.Text.Encoding.Unicode.GetString(buf, off, maxBytes).TrimEnd('\0').Trim();
                bool valid = name.Length >= 3;
                if (valid)
                {
                    foreach (char c in name)
                        if (c < 32 || System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0)
                        { valid = false; break; }
                }
                names.Add(valid ? name : "");
            }

            return (count, names);
        }

        // Indices whose filenames end with .msg are tried first, then the others in reverse order, then -1.
        private static List<int> BuildIndexOrder(List<string> names, int count)
        {
            // Example: names a.txt, B.MSG, c with count 3 give 1, 2, 0, -1. The .msg suffix is
            // matched case-insensitively, the remaining indices are sorted descending, and -1
            // comes last, which GetData receives as lindex with no item chosen.
            var msgIdx = new List<int>();
            var other = new List<int>();
            for (int k = 0; k < count; k++)
            {
                bool isMsg = k < names.Count && names[k].EndsWith(".msg", StringComparison.OrdinalIgnoreCase);
                if (isMsg) msgIdx.Add(k); else other.Add(k);
            }
            other.Sort((a, b) => b.CompareTo(a));
            msgIdx.AddRange(other);
            msgIdx.Add(-1);
            return msgIdx;
        }

        /// <summary>
        /// Looks for a native data object behind the WPF wrapper in three ways, returning at the
        /// first success and throwing when none works.
        /// </summary>
        private static IComDataObject GetComDataObject(System.Windows.IDataObject data)
        {
            // Path 1: data already implements the COM IDataObject.
            if (data is IComDataObject directCom)
                return directCom;

            // Path 2: unwrap known WPF wrappers to their underlying COM object.
            object? current = data;
            // Follows a private instance field named _innerData at most three levels deep,
            // stopping when a level lacks the field or holds null.
            for (int depth = 0; depth < 3; depth++)
            {
                var field = current.GetType().GetField("_innerData",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                    break;

                current = field.GetValue(current);
                if (current is null)
                    break;

                if (current is IComDataObject innerCom)
                    return innerCom;
            }

            // Path 3: obtain the object's IUnknown via COM and QI for IDataObject.
            var unknown = Marshal.GetIUnknownForObject(data);
            if (unknown != IntPtr.Zero)
            {
                if (Marshal.GetObjectForIUnknown(unknown) is IComDataObject qiCom)
                    return qiCom;
            }

            throw new InvalidOperationException("Could not obtain COM IDataObject from WPF drag data.");
        }

        /// <summary>
        /// Copies by medium type; the caller keeps ownership of the medium and frees it with
        /// ReleaseStgMedium afterwards.
        /// </summary>
        private static void CopyStgMediumToStream(STGMEDIUM medium, Stream dest)
        {
            if (medium.tymed == TYMED.TYMED_ISTREAM)
            {
                // The runtime wrapper obtained here is released on its own, separately from the
                // medium that the caller frees.
                var src = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                try { ReadIStreamToStream(src, dest); }
                finally { Marshal.ReleaseComObject(src); }
            }
            else if (medium.tymed == TYMED.TYMED_HGLOBAL)
            {
                // GlobalSize reports the allocated block size, and that many bytes are copied out
                // while the block is locked.
                int size = (int)GlobalSize(medium.unionmember).ToUInt64();
                IntPtr ptr = GlobalLock(medium.unionmember);
                try
                {
                    byte[] arr = new byte[size];
                    Marshal.Copy(ptr, arr, 0, size);
                    dest.Write(arr, 0, size);
                }
                finally { GlobalUnlock(medium.unionmember); }
            }
            else
            {
                throw new NotSupportedException($"Unsupported TYMED: {medium.tymed}");
            }
        }

        /// <summary>
        /// Reads in 64 KB chunks until a Read reports zero bytes. The byte count comes back through
        /// an unmanaged pointer-sized slot that is allocated once and freed in finally.
        /// </summary>
        private static void ReadIStreamToStream(IStream src, Stream dest)
        {
            byte[] buf = new byte[65536];
            IntPtr bytesReadPtr = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            try
            {
                while (true)
                {
                    src.Read(buf, buf.Length, bytesReadPtr);
                    int read = IntPtr.Size == 8
                        ? (int)Marshal.ReadInt64(bytesReadPtr)
                        : Marshal.ReadInt32(bytesReadPtr);
                    if (read == 0) break;
                    dest.Write(buf, 0, read);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(bytesReadPtr);
            }
        }

        // ─── Shared helpers ───────────────────────────────────────────────────

        private static Outlook.Application GetOutlookApplication()
        {
            // If both attempts fail, the exception from Activator.CreateInstance propagates to the
            // caller.
            try
            {
                // Outlook is a single-instance server, so this attaches to a running Outlook
                // when there is one.
                return new Outlook.Application();
            }
            catch
            {
                // Cold launch path: allows Outlook to start when it is not already running.
                return (Outlook.Application)Activator.CreateInstance(
                    Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
            }
        }

        /// <summary>
        /// Classifies an exception as an Outlook connection failure by its lower-cased message text
        /// first, then by two COMException codes. Example: a message containing The RPC server is
        /// unavailable lowercases to include rpc server and returns true.
        /// </summary>
        private static bool IsOutlookComError(System.Exception ex)
        {
            const string msg = "class not registered";
            // Outlook not running → RPC / class not found messages
            string text = ex.Message.ToLowerInvariant();
            if (text.Contains(msg) || text.Contains("rpc server") || text.Contains("not running") || text.Contains("invalid class string"))
                return true;

            if (ex is System.Runtime.InteropServices.COMException comEx)
            {
                // 0x80080005 = server execution failed, 0x800401F3 = invalid class string
                return comEx.ErrorCode == unchecked((int)0x80080005)
                    || comEx.ErrorCode == unchecked((int)0x800401F3);
            }

            return false;
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, then trims surrounding
        /// whitespace, so a\b.msg becomes a_b.msg.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
