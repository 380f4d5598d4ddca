/*
 * Runs the image checks from the command line: it takes one image path, prints whether the image
 * validates, then extracts the bootstrap and prints the addresses, login servers, boot device
 * settings, timeouts and MTU it holds. The process exit code is 2 for a wrong argument count, the
 * extraction result when that is nonzero, and 0 otherwise.
 */
using System;

namespace PXEChecker.Example
{

// A caller's part: check an image and print the bootstrap it holds
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- path/to/image.iso");
            return 2;
        }

        BDM bdm = new BDM(args[0]);
        // The validation result is only printed, and extraction runs whether or not the image
        // validated.
        Console.WriteLine("ValidateISOFile: " + bdm.ValidateISOFile());

        int nResult = bdm.ExtractBootStrapFromIsoFile();
        Console.WriteLine("ExtractBootStrapFromIsoFile: " + nResult);
        // A nonzero extraction result becomes the exit code as it stands, so BootStrapObj is read
        // only after an extraction that returned 0.
        if (nResult != 0)
        {
            return nResult;
        }

        BOOTSTRAPClass bootStrap = bdm.BootStrapObj;
        IOS_ADDRESS_INFO_CLASS addressInfo = bootStrap.addressInfo;
        Console.WriteLine("Client: " + addressInfo.ClientIP + ":" + addressInfo.nClientPort);
        Console.WriteLine("Subnet mask: " + addressInfo.SubnetMask);
        Console.WriteLine("Gateway: " + addressInfo.GatewayIP);
        Console.WriteLine("Login: " + addressInfo.LoginIP + ":" + addressInfo.nLoginPort);
        // Entries are printed numbered from 1, so LoginInfo[0] appears as login server 1.
        for (int jj = 0; jj < bootStrap.LoginInfo.Length; jj++)
        {
            LOGIN_INFO_CLASS loginInfo = bootStrap.LoginInfo[jj];
            Console.WriteLine("Login server " + (jj + 1) + ": " + loginInfo.LoginServerIp + ":" + loginInfo.LoginPort);
        }

        BOOT_DEVICE_CONFIG_CLASS bootDevice = bootStrap.BootDeviceConfig;
        Console.WriteLine("Boot device mode: " + bootDevice.Mode);
        Console.WriteLine("Domain name: " + bootDevice.DomainName);
        Console.WriteLine("DNS: " + bootDevice.DNSIP1 + ", " + bootDevice.DNSIP2);
        Console.WriteLine("Server name: " + bootDevice.ServerName);
        Console.WriteLine("Timeouts: short " + bootStrap.ShortTimeout + ", long " + bootStrap.LongTimeout);
        Console.WriteLine("MTU: " + bootStrap.MtuSize);
        return 0;
    }
}
}
