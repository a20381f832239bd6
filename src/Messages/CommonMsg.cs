namespace CommonMsg
{
    public enum VSVendor { vsNone = 0, vsVMware = 1, vsHyperV = 2, vsNutanix = 3 }
}
