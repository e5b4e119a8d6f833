namespace WelreRel.Wrappers.RFXCom
{
	/// <summary>
	/// Event pour les évenements haut niveau (LOG).
	/// </summary>
    public delegate void RFXComLogMessageEventHandler(string category, string message);
}
