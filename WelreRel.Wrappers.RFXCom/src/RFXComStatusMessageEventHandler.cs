namespace WelreRel.Wrappers.RFXCom
{
	/// <summary>
	/// Event pour les évenements bas niveau STATUS (statut du composant).
	/// </summary>
    public delegate void RFXComStatusMessageEventHandler(string category, string message);
}
