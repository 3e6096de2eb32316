namespace CrusadersGame.Effects
{
	using CrusadersGame.GameScreen;

	/// <summary>
	/// Works out an effect's amount from the input amount, for the collection it is queried in.
	/// </summary>
	public delegate double AmountFunction(Effect effect, EffectQueryParams query, IEffectOwner collection, double input, ActiveCampaignData activeCampaignData);
}
