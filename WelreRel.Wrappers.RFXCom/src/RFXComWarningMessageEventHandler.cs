namespace WelreRel.Wrappers.RFXCom
{
	/// <summary>
	/// Event pour les évenements bas niveau WARNING.
	/// </summary>
    public delegate void RFXComWarningMessageEventHandler(string category, string message);
}
