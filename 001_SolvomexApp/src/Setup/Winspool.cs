/*
 * Wraps the Windows print spooler API so setup code can create and delete local ports, create,
 * delete and repoint printer queues, and read the default printer, a queue's port and its first
 * pending document name. Port changes go through a transceive handle on the Local Port monitor,
 * and printer changes go through printer handles from OpenPrinter. Every handle opened here is
 * closed before the method returns. Reads that need a buffer call the API twice: once to learn the
 * size, then again with an allocated buffer. Mutating methods throw Win32Exception on failure,
 * while the read helpers return null or false instead.
 */
using System.Runtime.InteropServices;
using Solvomex.Core.Service;

namespace Solvomex.App.Setup;

/// <summary>
/// Thin P/Invoke over winspool — local port management (via the XcvData "Local Port"
/// monitor channel) + printer creation.
/// </summary>
internal static class Winspool
{
    /// <summary>
    /// Access masks passed in PRINTER_DEFAULTS.DesiredAccess and attribute flags OR-ed into
    /// PRINTER_INFO_2.Attributes when a printer is created.
    /// </summary>
    public const uint PRINTER_ACCESS_ADMINISTER = 0x00000004;
    public const uint PRINTER_ACCESS_USE = 0x00000008;
    public const uint SERVER_ACCESS_ADMINISTER = 0x00000001;
    public const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
    public const uint PRINTER_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE;   // 0x000F000C
    public const uint PRINTER_ATTRIBUTE_QUEUED = 0x00000001;
    public const uint PRINTER_ATTRIBUTE_LOCAL = 0x00000040;
    public const uint PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST = 0x00000200;

    /// <summary>
    /// Both pointers are always left zero here, so only DesiredAccess reaches OpenPrinter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PRINTER_DEFAULTS
    {
        public nint pDatatype;
        public nint pDevMode;
        public uint DesiredAccess;
    }

    /// <summary>
    /// Field order and types must match the native level-2 layout exactly, because AddPrinter reads
    /// it by position and the marshaller converts each string to a temporary wide-char pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PRINTER_INFO_2
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pServerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pShareName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPortName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDriverName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pLocation;
        public nint pDevMode;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pSepFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrintProcessor;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pParameters;
        public nint pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }
    /// <summary>
    /// Level-5 data is kept as raw pointers so the struct can be read from a spooler-filled buffer
    /// and written back with a swapped port pointer, which SetPort does.
    /// </summary>
    private struct PRINTER_INFO_5
    {
        public nint pPrinterName;
        public nint pPortName;
        public uint Attributes;
        public uint DeviceNotSelectedTimeout;
        public uint TransmissionRetryTimeout;
    }

    /// <summary>
    /// SetLastError is set on every import so Marshal.GetLastWin32Error, used by Throw and the
    /// delete helpers, sees the spooler's own error code.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, ref PRINTER_DEFAULTS pDefault);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "ClosePrinter")]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "XcvDataW")]
    private static extern bool XcvData(nint hXcv, string pszDataName, byte[] pInputData, uint cbInputData, nint pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "AddPrinterW")]
    private static extern nint AddPrinter(string? pName, uint Level, ref PRINTER_INFO_2 pPrinter);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "DeletePrinter")]
    private static extern bool DeletePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetDefaultPrinterW")]
    private static extern bool SetDefaultPrinter(string pszPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDefaultPrinterW")]
    private static extern bool GetDefaultPrinter(char[]? pszBuffer, ref int pcchBuffer);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrinterW")]
    private static extern bool GetPrinter(nint hPrinter, uint level, nint pPrinter, uint cbBuf, out uint pcbNeeded);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetPrinterW")]
    private static extern bool SetPrinter(nint hPrinter, uint level, nint pPrinter, uint command);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EnumJobsW")]
    private static extern bool EnumJobs(nint hPrinter, uint firstJob, uint noJobs, uint level, nint pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    /// <summary>
    /// Only JobId through pDocument are read, but the whole struct must match the native level-1
    /// size and order for PtrToStructure to map the buffer correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public nint pPrinterName;
        public nint pMachineName;
        public nint pUserName;
        public nint pDocument;
        public nint pDatatype;
        public nint pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public System.Runtime.InteropServices.ComTypes.FILETIME SubmittedLo;
        public System.Runtime.InteropServices.ComTypes.FILETIME SubmittedHi;
    }

    /// <summary>
    /// Name of the Windows default printer, if any. Read via raw <c>GetDefaultPrinter</c>.
    /// Returns false on transport failure so callers do not turn "unknown" into "not default".
    /// </summary>
    public static bool TryDefaultPrinter(out string? name)
    {
        // Returns true with a null name when the spooler answers but has no default, and false
        // when the answer is unknown.
        name = null;
        try
        {
            int size = 0;
            // The first call passes no buffer, only to learn the required length in characters,
            // including the terminator.
            if (!GetDefaultPrinter(null, ref size))
            {
                int first = Marshal.GetLastWin32Error();
                // Any error other than 122 from the sizing call is handed to
                // QueueMigration.ReadFailure, and only a DefaultRead.None classification counts as
                // a successful read.
                if (first != 122)
                    return QueueMigration.ReadFailure(first) == QueueMigration.DefaultRead.None;
            }
            // Covers a sizing call that reports no length, so no zero-length buffer is ever
            // passed.
            if (size <= 0) return false;
            char[] buf = new char[size];
            if (!GetDefaultPrinter(buf, ref size))
                return QueueMigration.ReadFailure(Marshal.GetLastWin32Error()) == QueueMigration.DefaultRead.None;
            // The terminating null, and any trailing nulls, are stripped, and an empty result is
            // reported as no default rather than as an empty name.
            string n = new string(buf).TrimEnd('\0');
            name = n.Length == 0 ? null : n;
            return true;
        }
        catch { name = null; return false; }
    }

    private static void Throw(string what)
    {
        // The error code is read first, before anything else can overwrite it, and the message
        // combines the caller's label with the system text for that code.
        int code = Marshal.GetLastWin32Error();
        throw new System.ComponentModel.Win32Exception(code, what + ": " + new System.ComponentModel.Win32Exception(code).Message);
    }

    /// <summary>Open the Local Port monitor's admin channel (the one that can AddPort/DeletePort).</summary>
    private static nint OpenLocalPortMonitor()
    {
        // The leading comma with no server name addresses the local spooler's Local Port monitor,
        // and only administer rights allow AddPort and DeletePort on it. The caller owns the
        // returned handle.
        PRINTER_DEFAULTS d = new() { DesiredAccess = SERVER_ACCESS_ADMINISTER };
        if (!OpenPrinter(@",XcvMonitor Local Port", out nint h, ref d)) Throw("OpenPrinter(XcvMonitor Local Port)");
        return h;
    }

    private static void Xcv(string verb, string portName)
    {
        // On DeletePort, codes 2, 87 and 1796 mean the port is already absent, so deleting twice
        // is a no-op.
        bool Gone(string v, uint f) => v == "DeletePort" && (f == 2 || f == 87 || f == 1796); // absent port = done
        nint h = OpenLocalPortMonitor();
        int lastError = 0; uint needed, status = 0;
        try
        {
            // The port name is sent as UTF-16 with an explicit terminator, because the monitor
            // reads the input as a null-terminated wide string. No output buffer is supplied.
            byte[] data = System.Text.Encoding.Unicode.GetBytes(portName + "\0");
            // Failure can surface in two places: the call itself returning false, read from the
            // last error, or the call succeeding with a nonzero monitor status. Both are checked.
            if (!XcvData(h, verb, data, (uint)data.Length, IntPtr.Zero, 0, out needed, out status))
            {
                lastError = Marshal.GetLastWin32Error();
                if (Gone(verb, (uint)lastError)) return;
                throw new System.ComponentModel.Win32Exception(lastError, "XcvData(" + verb + "): " + new System.ComponentModel.Win32Exception(lastError).Message);
            }
            // For AddPort, status 183 is accepted as success, so re-adding a port does not throw.
            // For DeletePort, the Gone codes are accepted. Any other nonzero status throws with
            // the verb and port in the message.
            if (status != 0) { if (!(verb == "AddPort" && status == 183)) { if (Gone(verb, status)) return; throw new System.ComponentModel.Win32Exception((int)status, verb + " " + portName + ": " + new System.ComponentModel.Win32Exception((int)status).Message); } }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>Create the local port (e.g. "IP_192.168.1.120") using the Local Port monitor.</summary>
    public static void AddLocalPort(string portName) => Xcv("AddPort", portName);

    /// <summary>Delete a local port. Treated as success when it's already gone (not found / handle invalid).</summary>
    public static void DeleteLocalPort(string portName) => Xcv("DeletePort", portName);

    /// <summary>True if a printer with this exact name already exists.</summary>
    public static bool PrinterExists(string name)
    {
        PRINTER_DEFAULTS d = new() { DesiredAccess = PRINTER_ACCESS_USE };
        // Any open failure, whatever its cause, is reported as not existing, and the handle is
        // only a probe, closed at once.
        if (!OpenPrinter(name, out nint h, ref d)) return false;
        ClosePrinter(h);
        return true;
    }

    /// <summary>
    /// Create a printer bound to the given port, using an already-installed driver.
    /// Equivalent to <c>Add-Printer -PrinterName "{name}" -PortName "{port}" -DriverName "{driver}"</c>.
    /// </summary>
    public static void AddPrinter(string name, string port, string driver, string comment)
    {
        // Uses the winprint processor with RAW data and the queued, local and do-complete-first
        // attributes. Fields left unset stay null or zero.
        PRINTER_INFO_2 info = new()
        {
            pPrinterName = name,
            pPortName = port,
            pDriverName = driver,
            pComment = comment,
            pPrintProcessor = "winprint",
            pDatatype = "RAW",
            Attributes = PRINTER_ATTRIBUTE_QUEUED | PRINTER_ATTRIBUTE_LOCAL | PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST,
            Priority = 1,
            DefaultPriority = 1,
        };
        // A null server name targets the local machine. The returned handle is not needed
        // afterwards, so it is closed right away.
        nint h = AddPrinter(null, 2, ref info);
        if (h == nint.Zero) Throw("AddPrinter(" + name + ")");
        ClosePrinter(h);
    }

    /// <summary>Delete a printer queue. Treated as success when it's already gone.</summary>
    public static void DeletePrinterByName(string name)
    {
        PRINTER_DEFAULTS d = new() { DesiredAccess = PRINTER_ALL_ACCESS };
        if (!OpenPrinter(name, out nint h, ref d))
        {
            // Error 1801 on open is taken to mean the queue is already gone, which makes deletion
            // idempotent.
            if (Marshal.GetLastWin32Error() == 1801) return;
            Throw("OpenPrinter(" + name + ")");
        }
        // The handle is closed in finally even when DeletePrinter fails and Throw raises.
        try { if (!DeletePrinter(h)) Throw("DeletePrinter(" + name + ")"); }
        finally { ClosePrinter(h); }
    }

    /// <summary>Make the printer the Windows default.</summary>
    public static void MakeDefault(string name)
    {
        if (!SetDefaultPrinter(name)) Throw("SetDefaultPrinter(" + name + ")");
    }

    /// <summary>
    /// The port name a printer is currently bound to (e.g. "IP_192.168.1.120"), or null if it
    /// can't be read.
    /// </summary>
    public static string? PortOf(string printerName)
    {
        try
        {
            PRINTER_DEFAULTS d = new() { DesiredAccess = PRINTER_ACCESS_USE };
            if (!OpenPrinter(printerName, out nint h, ref d)) return null;
            try
            {
                // Sizing call: it fails by design with no buffer, and only the reported byte count
                // is used.
                GetPrinter(h, 5, IntPtr.Zero, 0, out uint needed);
                if (needed == 0) return null;
                nint buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!GetPrinter(h, 5, buf, needed, out _)) return null;
                    PRINTER_INFO_5 info = Marshal.PtrToStructure<PRINTER_INFO_5>(buf);
                    // The port pointer points into buf, so the string is copied out by
                    // PtrToStringUni before the finally frees the buffer.
                    return info.pPortName == IntPtr.Zero ? null : Marshal.PtrToStringUni(info.pPortName);
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ClosePrinter(h); }
        }
        catch { return null; }
    }

    /// <summary>Repoint an existing printer at a new port (SetPrinter level 5). Throws on failure.</summary>
    public static void SetPort(string printerName, string port)
    {
        PRINTER_DEFAULTS d = new() { DesiredAccess = PRINTER_ALL_ACCESS };
        if (!OpenPrinter(printerName, out nint h, ref d)) Throw("OpenPrinter(" + printerName + ")");
        try
        {
            // The current level-5 data is fetched first so the printer name, attributes and
            // timeouts are written back unchanged and only the port differs.
            GetPrinter(h, 5, IntPtr.Zero, 0, out uint needed);
            if (needed == 0) Throw("GetPrinter(" + printerName + ")");
            nint buf = Marshal.AllocHGlobal((int)needed);
            // The new port string and the patched struct get their own unmanaged blocks. The
            // patched copy still points at the name inside buf, so all three blocks must stay
            // alive until SetPrinter returns.
            nint portNamePtr = Marshal.StringToHGlobalUni(port);
            nint patched = Marshal.AllocHGlobal(Marshal.SizeOf<PRINTER_INFO_5>());
            try
            {
                if (!GetPrinter(h, 5, buf, needed, out _)) Throw("GetPrinter(" + printerName + ")");
                PRINTER_INFO_5 info = Marshal.PtrToStructure<PRINTER_INFO_5>(buf);
                info.pPortName = portNamePtr;
                // Passing false to StructureToPtr skips freeing old contents, since the freshly
                // allocated block holds nothing to release.
                Marshal.StructureToPtr(info, patched, false);
                // Command 0 applies the level-5 data as a plain update rather than a queue control
                // action.
                if (!SetPrinter(h, 5, patched, 0)) Throw($"SetPrinter({printerName}, port {port})");
            }
            finally { Marshal.FreeHGlobal(patched); Marshal.FreeHGlobal(portNamePtr); Marshal.FreeHGlobal(buf); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// The document name of the topmost pending job on the queue, or null if the queue
    /// is idle/unreadable/empty. Only the first queued job is read.
    /// </summary>
    public static string? CurrentDocumentName(string printerName)
    {
        try
        {
            PRINTER_DEFAULTS d = new() { DesiredAccess = PRINTER_ACCESS_USE };
            if (!OpenPrinter(printerName, out nint h, ref d)) return null;
            try
            {
                // Asks for at most one job starting at position 0 at level 1. The first call only
                // learns the byte size needed for that job and its strings.
                EnumJobs(h, 0, 1, 1, IntPtr.Zero, 0, out uint needed, out _);
                // Zero bytes needed means there is no job to read.
                if (needed == 0) return null;           // empty queue (or driver doesn't answer yet)
                nint buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // A job can finish between the two calls, so a zero returned count is treated
                    // as idle as well.
                    if (!EnumJobs(h, 0, 1, 1, buf, needed, out _, out uint returned) || returned == 0)
                        return null;
                    JOB_INFO_1 j = Marshal.PtrToStructure<JOB_INFO_1>(buf);
                    string? doc = j.pDocument == IntPtr.Zero ? null : Marshal.PtrToStringUni(j.pDocument);
                    // Whitespace-only names become null and others are trimmed, so "  Report.pdf "
                    // becomes "Report.pdf".
                    return string.IsNullOrWhiteSpace(doc) ? null : doc.Trim();
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ClosePrinter(h); }
        }
        catch { return null; }
    }
}
