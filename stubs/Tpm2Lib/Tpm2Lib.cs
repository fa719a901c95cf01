// Stand-in for the members of Microsoft's TSS.MSR Tpm2Lib that NCryptKeyActivator.cs calls (the
// package is not served here). Written from those callers: TbsDevice sends real TPM 2.0 command
// bytes through tbs.dll and Tpm2.ReadPublic parses the real TPM2_ReadPublic response.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Tpm2Lib
{
    public enum Behavior { Passthrough }

    public class TpmHandle
    {
        public readonly uint handle;
        public TpmHandle(uint handle) { this.handle = handle; }
    }

    public class RsaParms
    {
        public static readonly byte[] DefaultExponent = { 1, 0, 1 };
        public uint exponent;
    }

    public class Tpm2bPublicKeyRsa
    {
        public byte[] buffer;
    }

    public class TpmPublic
    {
        public object parameters;
        public object unique;
        byte[] representation;

        internal TpmPublic(byte[] representation, object parameters, object unique)
        {
            this.representation = representation;
            this.parameters = parameters;
            this.unique = unique;
        }

        // The TPMT_PUBLIC bytes as the TPM returned them.
        public byte[] GetTpmRepresentation() { return (byte[])representation.Clone(); }
    }

    public static class Globs
    {
        public static byte[] HostToNet(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }

    public class TbsDevice
    {
        [DllImport("tbs.dll")]
        static extern uint Tbsi_Context_Create(ref ContextParams parameters, out IntPtr context);

        [DllImport("tbs.dll")]
        static extern uint Tbsip_Submit_Command(IntPtr context, uint locality, uint priority,
            byte[] command, uint commandSize, byte[] result, ref uint resultSize);

        [StructLayout(LayoutKind.Sequential)]
        struct ContextParams { public uint version; public uint flags; }

        IntPtr context;

        public TbsDevice(bool hasRM) { }

        public void Connect()
        {
            // Version 2 with the include-TPM-2.0 flag.
            var parameters = new ContextParams { version = 2, flags = 4 };
            uint rc = Tbsi_Context_Create(ref parameters, out context);
            if (rc != 0)
                throw new Exception($"Tbsi_Context_Create failed: 0x{rc:X8}");
        }

        internal byte[] DispatchCommand(byte[] command)
        {
            var result = new byte[4096];
            uint size = (uint)result.Length;
            uint rc = Tbsip_Submit_Command(context, 0, 200, command, (uint)command.Length, result, ref size);
            if (rc != 0)
                throw new Exception($"Tbsip_Submit_Command failed: 0x{rc:X8}");
            Array.Resize(ref result, (int)size);
            return result;
        }
    }

    public class Tpm2
    {
        const ushort TPM_ST_NO_SESSIONS = 0x8001;
        const uint TPM_CC_ReadPublic = 0x00000173;
        const ushort TPM_ALG_RSA = 0x0001, TPM_ALG_NULL = 0x0010;

        readonly TbsDevice device;
        bool allowErrors;
        bool lastSucceeded;

        public Tpm2(TbsDevice device, Behavior behavior) { this.device = device; }

        public Tpm2 _AllowErrors()
        {
            allowErrors = true;
            return this;
        }

        public bool _LastCommandSucceeded() { return lastSucceeded; }

        public TpmPublic ReadPublic(TpmHandle objectHandle, out byte[] name, out byte[] qualifiedName)
        {
            name = qualifiedName = null;
            var cmd = new MemoryStream();
            WriteBE(cmd, TPM_ST_NO_SESSIONS, 2);
            WriteBE(cmd, 14, 4);
            WriteBE(cmd, TPM_CC_ReadPublic, 4);
            WriteBE(cmd, objectHandle.handle, 4);

            bool errorsAllowed = allowErrors;
            allowErrors = false;
            var r = new Reader(device.DispatchCommand(cmd.ToArray()));
            r.Read(2);
            r.Read(4);
            uint rc = r.Read(4);
            lastSucceeded = rc == 0;
            if (!lastSucceeded)
            {
                if (errorsAllowed)
                    return null;
                throw new Exception($"TPM2_ReadPublic failed: 0x{rc:X}");
            }

            int publicSize = (int)r.Read(2);
            int start = r.pos;
            if (r.Read(2) != TPM_ALG_RSA)
                throw new NotSupportedException("Only RSA public areas are supported");
            r.Read(2);                  // nameAlg
            r.Read(4);                  // objectAttributes
            r.ReadSized();              // authPolicy
            // A non-RSA public area throws in this stub, unlike Tpm2Lib, which parses every
            // TPMT_PUBLIC type.
            if (r.Read(2) != TPM_ALG_NULL)  // symmetric: keyBits, mode
                r.Read(4);
            if (r.Read(2) != TPM_ALG_NULL)  // scheme: hashAlg
                r.Read(2);
            r.Read(2);                  // keyBits
            var parms = new RsaParms { exponent = r.Read(4) };
            var unique = new Tpm2bPublicKeyRsa { buffer = r.ReadSized() };
            var representation = new byte[publicSize];
            Array.Copy(r.data, start, representation, 0, publicSize);
            r.pos = start + publicSize;
            name = r.ReadSized();
            qualifiedName = r.ReadSized();
            return new TpmPublic(representation, parms, unique);
        }

        static void WriteBE(Stream s, uint value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--)
                s.WriteByte((byte)(value >> (8 * i)));
        }

        class Reader
        {
            public readonly byte[] data;
            public int pos;

            public Reader(byte[] data) { this.data = data; }

            public uint Read(int bytes)
            {
                uint value = 0;
                for (int i = 0; i < bytes; i++)
                    value = (value << 8) | data[pos++];
                return value;
            }

            public byte[] ReadSized()
            {
                int size = (int)Read(2);
                var result = new byte[size];
                Array.Copy(data, pos, result, 0, size);
                pos += size;
                return result;
            }
        }
    }
}
