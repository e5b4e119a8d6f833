namespace WelreRel.Wrappers.RFXCom
{
    /// <summary>
    /// Byte-backed so the packet type can be stored straight into a packet buffer.
    /// </summary>
    public enum WATER : byte
    {
        // type de paquet
        pType = 0x5C
    };
}
