namespace CommonMsg
{
    /// <summary>vmWare, hyperV and sysNutanix are the same vendors under their other names; systemId stands for every vendor.</summary>
    public enum VSVendor { vsNone = 0, vsVMware = 1, vsHyperV = 2, vsNutanix = 3, vmWare = 1, hyperV = 2, sysNutanix = 3, systemId = 100 }

    public class UserPassword { public string userName; public string password; }
}
