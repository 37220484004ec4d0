/*
 * RunningPlatform maps Environment.OSVersion.Platform to the Platform enum, checking for macOS
 * root folders when Unix is reported. c computes a CRC-16/CCITT-FALSE of the call with a fixed
 * prefix and returns it as decimal text.
 */
using NAudio.Wave;
using System;
using System.IO;
using System.Text;

namespace peanut
{
    class utils
    {
        public static Platform RunningPlatform()
        {
            switch (Environment.OSVersion.Platform)
            {
                // Uses non-short-circuit &, so all four Directory.Exists calls run, and all four
                // folders must exist for Mac.
                case PlatformID.Unix:
                    // Well, there are chances MacOSX is reported as Unix instead of MacOSX.
                    // Instead of platform check, we'll do a feature checks (Mac specific root folders)
                    if (System.IO.Directory.Exists("/Applications")
                        & System.IO.Directory.Exists("/System")
                        & System.IO.Directory.Exists("/Users")
                        & System.IO.Directory.Exists("/Volumes"))
                        return Platform.Mac;
                    else
                        return Platform.Linux;

                case PlatformID.MacOSX:
                    return Platform.Mac;

                default:
                    return Platform.Windows;
            }
        }

        public enum Platform
        {
            Windows,
            Linux,
            Mac
        }

        public static string c(string call)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("FELINE" + call);

            // Initialize checksum
            ushort[] lut = new ushort[256];
            // Builds the 256-entry table for MSB-first polynomial 0x1021. Each entry is byte i
            // shifted through eight steps, e.g. lut[1] = 0x1021.
            for (int i = 0; i < lut.Length; i++)
            {
                ushort c = 0;
                ushort inter = (ushort)(i << 8);

                for (int j = 0; j < 8; j++)
                {
                    if (((c ^ inter) & 0x8000) != 0)
                    {
                        c = (ushort)((c << 1) ^ 0x1021);
                    }
                    else
                    {
                        c <<= 1;
                    }
                    inter <<= 1;
                }
                lut[i] = c;
            }
            ushort sum = 0xFFFF;
            // Crunch
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The index is the high byte of sum XOR the input byte, and the ushort cast drops
                // the bits shifted past 16.
                sum = (ushort)((sum << 8) ^ lut[(sum >> 8) ^ (0xFF & bytes[i])]);
            }
            // There is no final XOR or padding, so the result runs from "0" to "65535".
            return Convert.ToString(sum);
        }
    }
}
