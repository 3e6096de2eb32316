namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    /// <summary>
    /// The large hero card as the hero panel pools it when UISettings.LargeHeroBox is set.
    /// </summary>
    class HeroBoxLargeSimplified : HeroBoxLarge
    {
        public HeroBoxLargeSimplified(HeroPanel heroPanel) : base(heroPanel)
        {
        }
    }
}
