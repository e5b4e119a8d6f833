namespace WelreRel.Wrappers.RFXCom
{
	/// <summary>
	/// Event pour les évenements bas niveau DEBUG.
	/// </summary>
    public delegate void RFXComDebugMessageEventHandler(string category, string message);
}
