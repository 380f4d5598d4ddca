/*
 * Builds small temporary ISO images in memory and checks BDM's validation and bootstrap extraction
 * against them. WriteImage lays down an El Torito boot record, a boot catalog and a filled-in
 * bootstrap block. A test can then change one byte or shorten the file, which breaks exactly one
 * condition. Every path created is recorded in tempFiles and deleted in Dispose. xUnit calls
 * Dispose after each test because it makes a fresh class instance for each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace PXEChecker.Tests
{

public class BDMTests : IDisposable
{
    /// <summary>
    /// Offsets use 2048-byte sectors: 0x8800 is sector 17, where the boot record descriptor sits,
    /// and 0xB800 is sector 23.
    /// </summary>
    const int BootRecordOffset = 0x8800;
    const int CatalogLba = 19;
    const int BootStrapOffset = 0xB800;
    /// <summary>
    /// The image ends exactly 1024 bytes after the bootstrap starts, 48128 bytes in all, so the
    /// short-file test can cut a single byte off the bootstrap's end.
    /// </summary>
    const int ImageLength = BootStrapOffset + 1024;

    readonly List<string> tempFiles = new List<string>();

    public void Dispose()
    {
        foreach (string path in tempFiles)
        {
            // File.Delete does not throw for a path that was never written, which covers the
            // missing-file cases that record a path but create no file.
            File.Delete(path);
        }
    }

    static void Put(byte[] image, int offset, byte[] bytes)
    {
        Array.Copy(bytes, 0, image, offset, bytes.Length);
    }

    static void PutBootStrap(byte[] image, int offset, byte[] bytes)
    {
        Put(image, BootStrapOffset + offset, bytes);
    }

    // A valid image with image[offset] set to value, cut to length; a negative length gives a missing file
    string WriteImage(int length = ImageLength, int offset = 0, byte value = 0)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".iso");
        tempFiles.Add(path);
        if (length < 0)
        {
            return path;
        }

        byte[] image = new byte[ImageLength];
        image[BootRecordOffset + 6] = 1;
        Put(image, BootRecordOffset + 1, Encoding.ASCII.GetBytes("CD001"));
        Put(image, BootRecordOffset + 7, Encoding.ASCII.GetBytes("EL TORITO SPECIFICATION"));
        image[BootRecordOffset + 0x47] = CatalogLba;
        image[CatalogLba * 2048] = 1;
        Put(image, CatalogLba * 2048 + 4, Encoding.ASCII.GetBytes("OBROTRO/PVS"));

        // The port bytes 0x90 0x1F must read as 8080 = 0x1F90, so the client port is big-endian.
        // The login port at 772 is instead written in host order by BitConverter.
        PutBootStrap(image, 38, new byte[] { 10, 0, 0, 5, 0x90, 0x1F });      // client 10.0.0.5:8080
        PutBootStrap(image, 760, new byte[] { 10, 0, 0, 44 });                // fourth login server
        PutBootStrap(image, 772, BitConverter.GetBytes((ushort)6904));
        PutBootStrap(image, 780, BitConverter.GetBytes((ushort)300));         // long timeout
        PutBootStrap(image, 826, BitConverter.GetBytes(1400u));               // MTU
        // The junk after the null byte checks that the domain name stops at its first null.
        PutBootStrap(image, 897, Encoding.ASCII.GetBytes("example.lan\0junk"));
        PutBootStrap(image, 945, new byte[] { 10, 0, 0, 53, 10, 0, 1, 53 });  // DNS addresses
        // Sixteen characters with no terminator, running right up to the RimsId slot at 969, check
        // that a name filling its whole space is read in full.
        PutBootStrap(image, 953, Encoding.ASCII.GetBytes("SERVERNAME-16CHR"));
        PutBootStrap(image, 969, BitConverter.GetBytes(0xCAFEu));             // RimsId, 5 bytes a slot
        PutBootStrap(image, 974, BitConverter.GetBytes(0xBEEFu));

        // The defaults offset 0 and value 0 leave byte 0 as it already was. length must not exceed
        // ImageLength, or AsSpan throws.
        image[offset] = value;
        File.WriteAllBytes(path, image.AsSpan(0, length).ToArray());
        return path;
    }

    [Fact]
    public void ValidImageValidates()
    {
        Assert.True(new BDM(WriteImage()).ValidateISOFile());
    }

    [Fact]
    public void ExtractReadsFieldsAcrossTheStructure()
    {
        BDM bdm = new BDM(WriteImage());

        Assert.Equal(0, bdm.ExtractBootStrapFromIsoFile());

        BOOTSTRAPClass bootStrap = bdm.BootStrapObj;
        Assert.Equal("10.0.0.5", bootStrap.addressInfo.ClientIP.ToString());
        Assert.Equal(8080, bootStrap.addressInfo.nClientPort);
        Assert.Equal("10.0.0.44", bootStrap.LoginInfo[3].LoginServerIp.ToString());
        Assert.Equal(6904, bootStrap.LoginInfo[3].LoginPort);
        Assert.Equal(300, bootStrap.LongTimeout);
        Assert.Equal(1400u, bootStrap.MtuSize);
        Assert.Equal("example.lan", bootStrap.BootDeviceConfig.DomainName);
        Assert.Equal("10.0.0.53", bootStrap.BootDeviceConfig.DNSIP1.ToString());
        Assert.Equal("10.0.1.53", bootStrap.BootDeviceConfig.DNSIP2.ToString());
        Assert.Equal("SERVERNAME-16CHR", bootStrap.BootDeviceConfig.ServerName);
        // Array equality also pins RimsId to exactly two entries.
        Assert.Equal(new ulong[] { 0xCAFE, 0xBEEF }, bootStrap.RimsId);
    }

    /// <summary>
    /// Each row breaks one condition of an otherwise valid image. Catalog LBA 24 points at byte
    /// 49152, past the 48128-byte file. Setting the pointer's second byte makes it 19 + 256 = 275,
    /// which shows the pointer is read as more than one byte.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, 0)]                                       // missing file
    [InlineData(BootRecordOffset, 0, 0)]                         // file no longer than 0x8800
    [InlineData(ImageLength, BootRecordOffset, 2)]               // descriptor type not 0
    [InlineData(ImageLength, BootRecordOffset + 6, 2)]           // version not 1
    [InlineData(ImageLength, BootRecordOffset + 7, (byte)'X')]   // boot system ID not El Torito
    [InlineData(ImageLength, BootRecordOffset + 0x47, 24)]       // catalog LBA past the end of the file
    [InlineData(ImageLength, BootRecordOffset + 0x48, 1)]        // catalog LBA 275: its second byte counts
    [InlineData(ImageLength, CatalogLba * 2048 + 15, (byte)'X')] // catalog ID "OBROTRO/PVSX"
    public void InvalidImageDoesNotValidate(int length, int offset, byte value)
    {
        Assert.False(new BDM(WriteImage(length, offset, value)).ValidateISOFile());
    }

    [Theory]
    [InlineData(-1)]              // missing file
    [InlineData(ImageLength - 1)] // one byte short of the bootstrap's end
    public void ExtractReturnsOneForMissingOrShortFile(int length)
    {
        // ImageLength - 1 shows that extraction needs all 1024 bytes from 0xB800 to be present.
        // Without them it returns 1, the same result as a missing file.
        Assert.Equal(1, new BDM(WriteImage(length)).ExtractBootStrapFromIsoFile());
    }
}
}
