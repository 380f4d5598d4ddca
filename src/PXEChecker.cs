/*
 * Checks and decodes a boot ISO image. A BDM object is built with a path. ValidateISOFile reads
 * the El Torito boot record volume descriptor, follows its boot catalog pointer and compares the
 * catalog's ID string with a fixed signature. ExtractBootStrapFromIsoFile reads the whole file and
 * copies 1024 bytes from a fixed offset. It walks those bytes with one running index and fills
 * BootStrapObj and the helper classes, which keep raw numbers beside IPAddress views. Neither
 * method calls the other, so extraction does not depend on validation having passed.
 */
using System;
using System.IO;
using System.Net;


namespace PXEChecker
{

/// <summary>
/// One login-server entry from the bootstrap. The constructor stores the raw 32-bit values as read
/// and builds IPAddress views from them, so both forms agree after construction; the port is kept
/// only as a number.
/// </summary>
public class LOGIN_INFO_CLASS
{
    public uint   LoginIp;
    public uint   LoginSubnet;
    public uint   LoginGateway;
    public UInt16 LoginPort;
    public IPAddress LoginServerIp;
    public IPAddress LoginServerSubnet;
    public IPAddress LoginServerGateway;

    public LOGIN_INFO_CLASS(uint IP, uint Subnet, uint Gateway, UInt16 Port)
    {
        LoginIp = IP;
        LoginSubnet = Subnet;
        LoginGateway = Gateway;
        LoginPort = Port;

        LoginServerIp = new IPAddress(IP);
        LoginServerSubnet = new IPAddress(Subnet);
        LoginServerGateway = new IPAddress(Gateway);
    }
}

/// <summary>
/// Boot device settings from the end of the bootstrap. Mode is widened from the single byte the
/// parser reads, and the two DNS values get IPAddress views in the same way as the login entries.
/// </summary>
public class BOOT_DEVICE_CONFIG_CLASS
{
    public uint Mode;
    public string DomainName;
    public uint DNS_IP1;
    public uint DNS_IP2;
    public string ServerName;
    public IPAddress DNSIP1;
    public IPAddress DNSIP2;

    public BOOT_DEVICE_CONFIG_CLASS(uint Mode, string DomainName, uint DNS_IP1, uint DNS_IP2, string ServerName)
    {
        this.Mode = Mode;
        this.DomainName = DomainName;
        this.DNS_IP1 = DNS_IP1;
        this.DNS_IP2 = DNS_IP2;
        this.ServerName = ServerName;

        DNSIP1 = new IPAddress(DNS_IP1);
        DNSIP2 = new IPAddress(DNS_IP2);
    }
}

public class IOS_MEMORY_MAP_ENTRY_CLASS  //Type Memory_Map_Entry
{
    public UInt64 nAddressLowPart;
    public UInt64 nAddressHighPart;
    public UInt64 nLengthLowPart;
    public UInt64 nLengthHighPart;
}

public  class ARP_CACHE_ENTRY_CLASS   //Type ArpCacheEntry
{
  public  UInt64 nIpAddress;
  public  byte[] macAddress = new byte[6]; 
  public  UInt64 nLastArpTime;
}

/// <summary>
/// Address block read from bootstrap bytes 38 to 57, 20 bytes in all: client IP, client port,
/// subnet, gateway, login IP and login port. Each of the four IPs also gets an IPAddress view.
/// </summary>
public  class IOS_ADDRESS_INFO_CLASS   //Type Ios_Address_Info_FR
{
    public uint nClientIpAddress;
    public UInt16 nClientPort;
    public uint nSubnetMask; 
    public uint nGatewayIpAddress;
    public uint nLoginIpAddress; 
    public UInt16 nLoginPort;

    public IPAddress ClientIP;
    public IPAddress SubnetMask;
    public IPAddress GatewayIP;
    public IPAddress LoginIP;
    
    public IOS_ADDRESS_INFO_CLASS(uint nClientIpAddress, UInt16 nClientPort, uint nSubnetMask, uint nGatewayIpAddress, uint nLoginIpAddress, UInt16 nLoginPort)
    {
        this.nClientIpAddress = nClientIpAddress;
        this.nClientPort = nClientPort;
        this.nSubnetMask = nSubnetMask;
        this.nGatewayIpAddress = nGatewayIpAddress;
        this.nLoginIpAddress = nLoginIpAddress;
        this.nLoginPort = nLoginPort;

        this.ClientIP = new IPAddress(nClientIpAddress);
        this.SubnetMask = new IPAddress(nSubnetMask);
        this.GatewayIP = new IPAddress(nGatewayIpAddress);
        this.LoginIP = new IPAddress(nLoginIpAddress);
    }
}

public  class VDISK_INFO_CLASS    // internal Type Vdisk_Info
{
    UInt64 hIosConnection;
    UInt64 hIosFile;
    UInt64 nCylinders;
    UInt64 nHeads;
    UInt64 nSectorsPerTrack;
    UInt64 nTotalSectorsLowPart;
    UInt64 nTotalSectorsHighPart;
    UInt16 nSectorSize;
    byte[] Reserved = new byte[6];
    byte[] Reserved2 = new byte[4];
}

//typedef struct _BOOTSTRAP -- total struct size 1024
public class BOOTSTRAPClass
{
    //signature is "OBROTRO/PVS"
    public byte[] cSignature = new byte[10];
    /// <summary>
    /// The fields below follow the 1024-byte block in the order the parser reads them. Several
    /// UInt64 fields are filled with ToUInt32 from 4 bytes, so their upper 32 bits are zero after
    /// parsing.
    /// </summary>
    public byte nVersionHi;
    public byte nVersionLo;
    public UInt16 nBuild;
    public UInt16 nInt13Offset;
    public UInt64 nReserved1;
    public UInt64 nReserved2;
    public UInt64 nBootFlags;
    public byte nVdiskCount;
    public byte nLocalDiskCount;
    public byte nTotalDiskCount;
    public byte nReserved3;
    public IOS_ADDRESS_INFO_CLASS addressInfo;
    public UInt64 nAvailable1;
    public UInt64 nAvailable2;
    public UInt16 nStructLength;
    public UInt16 nTimeNicInfoOffset;
    public UInt16 nReserved4;
    public VDISK_INFO_CLASS[] vDiskInfo;
    public byte[] cReserved1 = new byte[24];
    public ARP_CACHE_ENTRY_CLASS[] arpcache;
    public byte[] nSecureKey = new byte[24];
    public UInt16 nClientIpsecPort;
    public UInt16 nLoginIpsecPort;
    /// <summary>
    /// This buffer and the other 41-byte buffers below are filled byte by byte and are not decoded
    /// into strings.
    /// </summary>
    public byte[] cNamePwd = new byte[41];
    public byte nSelectedVdiskID;
    public byte[] cClientClass = new byte[41];
    public UInt64 nClientStartTime;
    public IOS_MEMORY_MAP_ENTRY_CLASS[] memoryMap;
    public UInt16 nMMapEntryCount;
    public UInt16 nMMapReservedStartIndex;
    public byte[] cSecureUserName = new byte[41];
    public UInt16 NicSkippingIndex;
    // login server addresses
    public LOGIN_INFO_CLASS[] LoginInfo;
    public UInt64 nClientFlags;
    public UInt16 ShortTimeout;
    public UInt16 LongTimeout;
    public UInt16 ShortTimeoutEntered;
    public UInt16 LongTimeoutEntered;
    public byte Int15CallCount;
    public byte BootFromHDOnVdiskFail;
    public UInt16 RecoverSeconds;
    public UInt64 IoIp;
    public UInt16 IoPort;
    public UInt64 IpsecIP;
    public UInt16 IpsecPort;
    public UInt64 VdiskId;
    public UInt64 ClientId;
    public UInt64 PolicyId;
    public UInt64 BootstrapProtocolVersion;
    public UInt64 ServerProtocolVersion;
    public UInt64 BurstSize;
    public UInt64 MtuSize;
    public BOOT_DEVICE_CONFIG_CLASS BootDeviceConfig;
    public byte[] HashedUsername = new byte[33];
    public byte[] HashedPassword = new byte[33];

    /// <summary>
    /// Two entries, each filled from 4 bytes followed by one byte that the parser steps over.
    /// </summary>
    public UInt64[]   RimsId = new UInt64[2];
}



// Boot Disk Manager
public class BDM
{
    /// <summary>
    /// Created empty by the constructor and filled in place by ExtractBootStrapFromIsoFile; a
    /// second extraction overwrites its fields.
    /// </summary>
    public BOOTSTRAPClass BootStrapObj;
    public string ISOFileName;

    public BDM(string ISOFileName)
    {
        this.BootStrapObj = new BOOTSTRAPClass();
        this.ISOFileName = ISOFileName;
    }

    // Check that the iso file holds an El Torito boot record carrying the bootstrap signature
    public bool ValidateISOFile()
    {
        // Every failed check returns false. Only a matching catalog string reaches the assignment
        // of true.
        bool brval = false;
        int nIsoLength = 0;
        long nOffsetToDataBuffer = 0;
        byte[] bufRead; //Buffer of 2048 bytes to contain read from iso file

        if (!File.Exists(ISOFileName))
        {
            return brval;
        }

        using (FileStream fs = new FileStream(ISOFileName, FileMode.Open, FileAccess.Read))
        {
            nIsoLength = (int)fs.Length;

            //Get volume descriptor
            nOffsetToDataBuffer = 0x8800;
            // 0x8800 is 17 * 2048, the start of sector 17 with 2048-byte sectors, where El Torito
            // places the boot record volume descriptor. The file must be longer than this offset.
            if (nIsoLength <= nOffsetToDataBuffer)
            {
                return brval;
            }

            fs.Seek(nOffsetToDataBuffer, SeekOrigin.Begin);
            bufRead = new byte[2048];
            fs.Read(bufRead, 0, 2048);

            fs.Close();
        }

        //Check for volume descriptor type indicator of 0
        if (bufRead[0] != 0)
        {
            return brval;
        }

        //Check for volume descriptor version of 1
        if (bufRead[6] != 1)
        {
            return brval;
        }

        string cSpecTag;

        //Check for existence of "EL TORITO" in volume descriptor record
        cSpecTag = ReadNulTerminatedString(bufRead, 7, bufRead.Length - 7);

        // Exact, case-sensitive comparison, so any other byte before the terminating NUL fails the
        // check.
        if (!cSpecTag.Equals("EL TORITO SPECIFICATION"))
        {
            return brval;
        }

        //Check for Boot catalog LBA at 0x47 (4 bytes, little-endian, within volume descriptor)
        //Specifies LBA of boot catalog in sectors beginning at 0
        long nBootCatalogLba = System.BitConverter.ToUInt32(bufRead, 0x47);

        //Read boot catalog at lba = nBootCatalogLba
        byte[] bootCatalogBuf;
        string cBootString;

        using (FileStream fs = new FileStream(ISOFileName, FileMode.Open, FileAccess.Read))
        {
            nIsoLength = (int)fs.Length;

            //Get boot catalog
            nOffsetToDataBuffer = 2048 * nBootCatalogLba;
            // The LBA is in 2048-byte sectors. For example, LBA 19 gives byte offset 38912, and
            // the file must be longer than that.
            if (nIsoLength <= nOffsetToDataBuffer)
            {
                return brval;
            }

            fs.Seek(nOffsetToDataBuffer, SeekOrigin.Begin);
            bootCatalogBuf = new byte[2048];
            fs.Read(bootCatalogBuf, 0, 2048);

            fs.Close();
        }

        //End the buffer with 0
        bootCatalogBuf[28] = 0;

        // The catalog's validation entry holds its ID string from byte 4. The zero written at byte
        // 28 bounds the search, so at most 24 bytes are read.
        cBootString = ReadNulTerminatedString(bootCatalogBuf, 4, bootCatalogBuf.Length - 4);

        // The catalog ID must equal the same signature the bootstrap block carries.
        if (!cBootString.Equals("OBROTRO/PVS"))
        {
            return brval;
        }

        brval = true;
        return brval;
    }

    // Parse out BootStrap structure from iso file and populate BootStrapObj
    public int ExtractBootStrapFromIsoFile()
    {
        byte[] bufRead;           //Buffer to contain file contents read from iso file
        byte[] bootStrapBytes;    //Buffer of 1024 bytes to contain bootstrap struct from Boot Record

        int nIsoLength = 0;
        int nOffsetToDataBuffer = 0, brval = 0;

        if (!File.Exists(ISOFileName))
        {
            return 1;
        }

        // The whole image is loaded into memory; only 1024 bytes of it are used below.
        using (FileStream fs = new FileStream(ISOFileName, FileMode.Open, FileAccess.Read))
        {
            nIsoLength = (int)fs.Length;
            bufRead = new byte[nIsoLength];
            fs.Read(bufRead, 0, nIsoLength);

            fs.Close();
        }

        //The bootstrap struct starts at a fixed offset within the image
        nOffsetToDataBuffer = 0xB800;

        // Needs at least 0xB800 + 1024 = 48128 bytes, otherwise returns 1. A missing file also
        // returns 1, and reaching the end returns 0.
        if (nIsoLength < nOffsetToDataBuffer + 1024)
        {
            return 1;
        }

        bootStrapBytes = new byte[1024];
        for (int jj = 0; jj < 1024; jj++)
        {
            bootStrapBytes[jj] = bufRead[jj + nOffsetToDataBuffer];
        }

        // Running byte offset into the block. Each read advances it by the field's width, so the
        // order of these statements is the layout: adding or removing a step shifts every later
        // field.
        int nBSIdx = 0;

        for (int jj = 0; jj < 10; jj++)
        {
            BootStrapObj.cSignature[jj] = bootStrapBytes[nBSIdx];
            nBSIdx++;
        }

        // After the 10-byte signature, the version bytes sit at 10 and 11, the build at 12 and the
        // Int13 offset at 14.
        BootStrapObj.nVersionHi = bootStrapBytes[nBSIdx++];
        BootStrapObj.nVersionLo = bootStrapBytes[nBSIdx++];
        BootStrapObj.nBuild = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        BootStrapObj.nInt13Offset = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        // Three 4-byte values at 16, 20 and 24, then four single count bytes at 28 to 31.
        BootStrapObj.nReserved1 = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.nReserved2 = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.nBootFlags = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.nVdiskCount = bootStrapBytes[nBSIdx++];
        BootStrapObj.nLocalDiskCount = bootStrapBytes[nBSIdx++];
        BootStrapObj.nTotalDiskCount = bootStrapBytes[nBSIdx++];
        BootStrapObj.nReserved3 = bootStrapBytes[nBSIdx++];

        //Skip past unused and reserved space
        nBSIdx += 6;

        //Iosaddress info
        UInt32 cltIpAddr = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        // The 6-byte skip leaves the index at 38 for the client IP.
        nBSIdx += 4;
        UInt16 cltPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        UInt32 subnet = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        UInt32 gateway = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        UInt32 loginIpAddr = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        UInt16 loginPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        BootStrapObj.addressInfo = new IOS_ADDRESS_INFO_CLASS(cltIpAddr, cltPort, subnet, gateway, loginIpAddr, loginPort);

        // The two Available values are at 58 and 62, the struct length at 66, the time/NIC offset
        // at 68 and Reserved4 at 70, so the skipped VDisk region starts at 72.
        BootStrapObj.nAvailable1 = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;

        BootStrapObj.nAvailable2 = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;

        BootStrapObj.nStructLength = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        BootStrapObj.nTimeNicInfoOffset = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        BootStrapObj.nReserved4 = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        //Skip over VDiskInfo
        nBSIdx += 160;

        // After the 160-byte VDisk skip, cReserved1 occupies 232 to 255, and the skipped ARP
        // region covers 256 to 395.
        for (int jj = 0; jj < 24; jj++)
        {
            BootStrapObj.cReserved1[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }


        //Skip over ArpCache
        nBSIdx += 140;

        // The secure key is at 396 to 419, and the two IPsec ports are at 420 and 422.
        for (int jj = 0; jj < 24; jj++)
        {
            BootStrapObj.nSecureKey[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }

        BootStrapObj.nClientIpsecPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.nLoginIpsecPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        // The bound of <= 40 copies 41 bytes, matching the array length. The name/password field
        // starts at 424, the selected vdisk byte is at 465 and the client class covers 466 to 506.
        for (int jj = 0; jj <= 40; jj++)
        {
            BootStrapObj.cNamePwd[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }

        BootStrapObj.nSelectedVdiskID = bootStrapBytes[nBSIdx++];

        for (int jj = 0; jj <= 40; jj++)
        {
            BootStrapObj.cClientClass[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }

        // The start time is at 507. The memory map region at 511 to 670 is skipped.
        BootStrapObj.nClientStartTime = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;

        //Skip past Mem Map - Type Memory_Map_Entry[4]
        nBSIdx += 160;

        // The counts are at 671 and 673, the secure user name covers 675 to 715 and
        // NicSkippingIndex is at 716.
        BootStrapObj.nMMapEntryCount = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.nMMapReservedStartIndex = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        for (int jj = 0; jj < 41; jj++)
        {
            BootStrapObj.cSecureUserName[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }
        BootStrapObj.NicSkippingIndex = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;

        //LoginInfo
        BootStrapObj.LoginInfo = new LOGIN_INFO_CLASS[4];
        // Four 14-byte entries (IP, subnet, gateway, port) covering bytes 718 to 773.
        for (int jj = 0; jj < 4; jj++)
        {
            UInt32 lgnIp = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
            nBSIdx += 4;

            UInt32 lgnSubnet = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
            nBSIdx += 4;

            UInt32 lgnGateway = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
            nBSIdx += 4;

            UInt16 lgnPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
            nBSIdx += 2;

            BootStrapObj.LoginInfo[jj] = new LOGIN_INFO_CLASS(lgnIp, lgnSubnet, lgnGateway, lgnPort);
        }

        // Client flags at 774, four 2-byte timeouts at 778 to 785, two single bytes at 786 and
        // 787, and RecoverSeconds at 788.
        BootStrapObj.nClientFlags = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.ShortTimeout = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.LongTimeout = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.ShortTimeoutEntered = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.LongTimeoutEntered = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.Int15CallCount = bootStrapBytes[nBSIdx++];
        BootStrapObj.BootFromHDOnVdiskFail = bootStrapBytes[nBSIdx++];
        BootStrapObj.RecoverSeconds = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        // IoIp at 790, IoPort 794, IpsecIP 796, IpsecPort 800, then seven 4-byte values from 802
        // ending with MtuSize at 826.
        BootStrapObj.IoIp = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.IoPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.IpsecIP = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.IpsecPort = System.BitConverter.ToUInt16(bootStrapBytes, nBSIdx);
        nBSIdx += 2;
        BootStrapObj.VdiskId = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.ClientId = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.PolicyId = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.BootstrapProtocolVersion = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.ServerProtocolVersion = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.BurstSize = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;
        BootStrapObj.MtuSize = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
        nBSIdx += 4;

        // The hashed username is at 830 to 862 and the hashed password at 863 to 895, copied raw.
        for (int jj = 0; jj < 33; jj++)
        {
            BootStrapObj.HashedUsername[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }

        for (int jj = 0; jj < 33; jj++)
        {
            BootStrapObj.HashedPassword[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }

        byte[] bufDomainName = new byte[48];

        // The mode byte at 896 comes before the domain name, so it must be read before the domain
        // loop.
        byte cMode = bootStrapBytes[nBSIdx++];

        String cDomainName;
        for (int jj = 0; jj < 48; jj++)
        {
            bufDomainName[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }
        // Decoded up to the first NUL, or all 48 bytes if there is none. The source bytes span 897
        // to 944.
        cDomainName = ReadNulTerminatedString(bufDomainName, 0, bufDomainName.Length);

        // The DNS addresses are at 945 and 949.
        UInt32 ulDNSip1 = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx); nBSIdx += 4;
        UInt32 ulDNSip2 = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx); nBSIdx += 4;

        byte[] bufServerName = new byte[16];
        String cServer;

        for (int jj = 0; jj < 16; jj++)
        {
            bufServerName[jj] = bootStrapBytes[nBSIdx];
            nBSIdx += 1;
        }
        // The server name is bytes 953 to 968, decoded the same way within its 16 bytes.
        cServer = ReadNulTerminatedString(bufServerName, 0, bufServerName.Length);

        BootStrapObj.BootDeviceConfig = new BOOT_DEVICE_CONFIG_CLASS(cMode, cDomainName, ulDNSip1, ulDNSip2, cServer);

        // The entries are read at 969 and 974, so the last byte touched is 978, inside the
        // 1024-byte block.
        for (int jj = 0; jj < 2; jj++)
        {
            BootStrapObj.RimsId[jj] = System.BitConverter.ToUInt32(bootStrapBytes, nBSIdx);
            nBSIdx += 4;
            nBSIdx += 1;
        }

        return brval;
    }

    // Read a NUL terminated string from buf, never going beyond maxLength bytes from start
    unsafe private static string ReadNulTerminatedString(byte[] buf, int start, int maxLength)
    {
        // The search covers only maxLength elements from start. Every caller passes a span that
        // ends at the buffer's end, so the search stays in range. A result of -1 means no NUL was
        // found and the whole span is taken.
        int end = Array.IndexOf(buf, (byte)0, start, maxLength);
        int len = (end < 0) ? maxLength : end - start;
        // A NUL right at start gives an empty string here and skips pinning the buffer.
        if (len == 0)
        {
            return string.Empty;
        }
        fixed (byte* p = &buf[start])
        {
            // Pins the buffer so the sbyte pointer stays valid while the string is built from len
            // bytes; this needs the unsafe compile option.
            return new string((sbyte*)p, 0, len);
        }
    }
}
}
