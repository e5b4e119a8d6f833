namespace WelreRel.Wrappers.RFXCom
{
	/// <summary>
	/// Event pour les évenements bas niveau ERROR.
	/// </summary>
    public delegate void RFXComErrorMessageEventHandler(string category, string message);
}
