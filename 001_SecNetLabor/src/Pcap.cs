/*
 * Platform-invoke declarations for the WinPcap API exported by wpcap.dll, plus kernel32's
 * SetDllDirectory and a sequential struct mirroring the C pcap_if list node, so managed code can
 * list adapters, open one, and receive and send raw frames.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SecNetLabor
{
    // Npcap (WinPcap-API) aus wpcap.dll, aufgerufen von Dataplane.Run und Dataplane.Send.
    internal static class Pcap
    {
        /// <summary>
        /// Adds a folder to the DLL search path; it only helps if it runs before the first wpcap
        /// call, because DllImport loads the library lazily on that first call.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string path);

        /// <summary>
        /// Returns 0 on success and -1 on failure with the message in errbuf; the list it hands
        /// back must later be released with pcap_freealldevs.
        /// </summary>
        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int pcap_findalldevs(ref IntPtr alldevs, StringBuilder errbuf);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pcap_freealldevs(IntPtr alldevs);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr pcap_open_live(string device, int snaplen, int promisc, int toMs, StringBuilder errbuf);

        /// <summary>
        /// Returns 1 for a packet, 0 on read timeout, -1 on error and -2 at end of a capture file;
        /// header and data point into buffers owned by pcap that stay valid only until the next
        /// call.
        /// </summary>
        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pcap_next_ex(IntPtr p, out IntPtr header, out IntPtr data);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int pcap_sendpacket(IntPtr p, byte[] buf, int size);

        [DllImport("wpcap.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pcap_close(IntPtr p);
    }

    // pcap_if: ein Eintrag der Adapterliste aus pcap_findalldevs
    [StructLayout(LayoutKind.Sequential)]
    internal struct PcapIf
    {
        /// <summary>
        /// Field order must match the C layout: next links the list, name and description are C
        /// strings, and addresses is a further native list.
        /// </summary>
        public IntPtr next;
        public IntPtr name;
        public IntPtr description;
        public IntPtr addresses;
        public uint flags;
    }
}
