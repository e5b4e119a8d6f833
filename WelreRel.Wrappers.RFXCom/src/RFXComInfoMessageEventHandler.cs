namespace WelreRel.Wrappers.RFXCom
{
	/// <summary>
	/// Event pour les évenements bas niveau INFO.
	/// </summary>
    public delegate void RFXComInfoMessageEventHandler(string category, string message);
}
