/*
 * Draws a square upgrade tile for a hero dialog: the upgrade's icon sits over either a clickable
 * green purchase button (while unpurchased) or a purchased-shape background whose frame reflects
 * the upgrade's effect type. Init binds a hero and UpgradeDef and rebuilds the background
 * children. SetPurchaseButtonState then greys the button and icon from gold and level checks, and
 * starts or stops a looping additive glow. Both backgrounds send clicks to PurchaseButtonClicked,
 * which reports a single click at once and turns a second click within half a second into a double
 * click. Init must run before SetPurchaseButtonState or SetBGPurchasedIcon, since both read
 * upgradeDef.
 */
using UnityEngine;
using Engine.Utilities;
using Engine.Display;

using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.HeroDialog
{
public class HeroUpgradeBoxLarge : Drawable
{
	/// <summary>
	/// On a double click, OnClick fires for the first click and OnDoubleClick for the second, so
	/// OnClick handlers also run within a double click.
	/// </summary>
	public System.Action<UpgradeDef> OnClick;
	public System.Action<UpgradeDef> OnDoubleClick;

    Drawable backgroundHolder = new Drawable();
	DrawableButton purchaseButton = new DrawableButton("UIPhone_GenericGreenButton", "");
	DrawableButton BGPurchased = new DrawableButton("HeroUpgradeBGShapes", "");
	
	Drawable backgroundGlow = new Drawable("UIPhone_GenericGreenButton");
	
	
	UpgradeDef upgradeDef;
	Engine.Display.UniformScaledGraphic upgradeGraphic = new Engine.Display.UniformScaledGraphic(64, 64, 1);
	
	int boxWidth = 64;
	int boxHeight = 64;
	
	CrusadersGame.GameScreen.Hero hero;
	
	double gold;
	SimpleTimer clickTimer = new SimpleTimer();	
	SimpleTween pulseTween = new SimpleTween();
	
	CrusadersGame.GameScreen.CrusadersGameController controller;
	
	/// <summary>
	/// Stays true for 0.5 after a reported single click, and any click inside that window is
	/// treated as a double click.
	/// </summary>
	bool nextClickDouble;
	/// <summary>
	/// Lets SetPurchaseButtonState start or stop the glow only when the state changes, so the tween
	/// is not restarted on every gold update.
	/// </summary>
	bool pulsing;
	
	public HeroUpgradeBoxLarge(CrusadersGame.GameScreen.CrusadersGameController controller, string alternateBackground = null, bool displayOnlyMode = false)
	{
		this.controller = controller;
		
		this.addChild(backgroundHolder);		
		
		purchaseButton.OnClick = PurchaseButtonClicked;
		purchaseButton.MatchTextSize = false;
		purchaseButton.SetWidth(boxWidth);
		purchaseButton.SetHeight(boxHeight);
		// The controls are centred on this drawable's origin: half the 64-pixel box gives -32,
		// -32.
		purchaseButton.X = -boxWidth/2;
		purchaseButton.Y = -boxHeight/2;
		
		backgroundGlow.NineRect = DefaultNineRect;
		backgroundGlow.Width = boxWidth;
		backgroundGlow.Height = boxHeight;
		// Frame 2 of the green button, drawn additively, acts as the glow; mouse input is off so
		// it does not take clicks meant for the button below.
		backgroundGlow.GetSprite().Additive = true;
		backgroundGlow.gotoAndStop(2);
		backgroundGlow.MouseEnabled = false;
		
		backgroundGlow.X = purchaseButton.X;
		backgroundGlow.Y = purchaseButton.Y;
		
		// Leaves a 2-pixel inset on each side, so the icon fits in 60 x 60.
		upgradeGraphic.SetSize(boxWidth-4, boxHeight-4, 1);
		upgradeGraphic.MouseEnabled = false;
		upgradeGraphic.MouseChildren = false;
		
		BGPurchased.OnClick = PurchaseButtonClicked;
		
		backgroundHolder.addChild(BGPurchased);
		
		this.addChild(upgradeGraphic);

		// The alternate graphic replaces only the purchased background, not the purchase button.
		if(alternateBackground != null)
		{
			BGPurchased.background.LoadFromGraphicName(alternateBackground);
		}
	}

	void DoubleClicked()
	{
		if(OnDoubleClick != null)
		{
			OnDoubleClick(upgradeDef);
		}
	}
	
	
	public void PurchaseButtonClicked()
	{
		// A double click does not clear the flag, so a third click before the timer fires is also
		// reported as a double click.
		if(nextClickDouble)
		{
			DoubleClicked();
			return;
		}

		
		nextClickDouble = true;	
		clickTimer.Start(500/1000f, ()=> {nextClickDouble = false;});
		
		if(OnClick != null)
		{
			OnClick(upgradeDef);
		}
	}

	public UpgradeDef UpgradeDef
	{
		get {return upgradeDef;}
	}
	
	public void Init(CrusadersGame.GameScreen.Hero hero, UpgradeDef def)
	{
		this.hero = hero;
		
		// Reloads the graphic only when the def changes, so repeated Init calls with the same
		// upgrade keep the loaded icon.
		if(upgradeDef != def)
		{
			upgradeGraphic.SetGraphicByID(def.Graphic);
		}
		upgradeDef = def;
		
		
		upgradeGraphic.X = -upgradeGraphic.MaxWidth/2;
		upgradeGraphic.Y = -upgradeGraphic.MaxHeight/2;
		
		// The purchase button is attached and clickable only while the upgrade is unpurchased.
		if(!def.IsPurchased)
		{
			backgroundHolder.addChild(purchaseButton);
		}
		else
		{
			backgroundHolder.removeChild(purchaseButton);
		}
		purchaseButton.MouseEnabled = !def.IsPurchased;
		
		
		// Removing before the conditional re-add keeps BGPurchased from being added twice and
		// places it above any purchase button in the holder.
		backgroundHolder.removeChild(BGPurchased);
		
		if(def.IsPurchased)
		{
			backgroundHolder.addChild(BGPurchased);
			// A purchased upgrade whose level requirement is not met is shown greyed.
			BGPurchased.background.GetSprite().Greyscale = !def.MeetsRequiredLevel(controller.ActiveCampaignData);
		}

		BGPurchased.Alpha = 1;
		// Moves the icon to the top of this drawable's children so it draws above the background
		// holder.
		setChildIndex(upgradeGraphic, NumChildren-1);
		SetBGPurchasedIcon();
	}

	public void SetBGPurchasedIcon()
	{
		// Frame choice: 1 for unlocked abilities, 2 for plain upgrades and for formation abilities
		// flagged ShowAsUpgrade, 0 for other formation abilities, including IDs with no def.
		switch(CrusadersUtils.EffectKey(upgradeDef.EffectString))
		{
		case "unlock_ability":
			SetPurchasedFrameAbility();
			break;

		case "unlock_formation_ability":
			int faID = CrusadersUtils.EffectParam<int>(upgradeDef.EffectString, 0);
			FormationAbilityDef fa = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(faID);
			if(fa != null && fa.ShowAsUpgrade)
				SetPurchasedFrameUpgrade();
			else
				SetPurchasedFrameFA();

			break;

		default:
			SetPurchasedFrameUpgrade();
			break;
		}
	}

	/// <summary>
	/// All three button states use the same frame, so hovering or disabling does not change the
	/// look.
	/// </summary>
	private void SetPurchasedFrameUpgrade()
	{
		BGPurchased.DisabledFrame = 2;
		BGPurchased.NormalFrame = 2;
		BGPurchased.HoverFrame = 2;
		BGPurchased.background.gotoAndStop(2);
	}

	private void SetPurchasedFrameFA()
	{
		BGPurchased.DisabledFrame = 0;
		BGPurchased.NormalFrame = 0;
		BGPurchased.HoverFrame = 0;
		BGPurchased.background.gotoAndStop(0);
	}

	private void SetPurchasedFrameAbility()
	{
		BGPurchased.DisabledFrame = 1;
		BGPurchased.NormalFrame = 1;
		BGPurchased.HoverFrame = 1;
		BGPurchased.background.gotoAndStop(1);
	}
	
	public void SetPurchaseButtonState(double gold)
	{
		this.gold = gold;
		// Buying needs both enough gold and the required level; for example, 900 gold against a
		// final cost of 1000 greys the button even when the level is met.
		bool buyEnabled = (gold >= upgradeDef.GetFinalCost(controller.ActiveCampaignData)
		                   && upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData));

		purchaseButton.background.GetSprite().Greyscale = !buyEnabled;
		// The icon is greyed only while unpurchased and below the required level.
		upgradeGraphic.Contents.GetSprite().Greyscale = !upgradeDef.IsPurchased && !upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);

		if(buyEnabled && !upgradeDef.IsPurchased)
		{
			if(!pulsing)
				StartBackgroundPulse();
		}
		else
		{
			if(pulsing)
				StopBackgroundPulse();
		}
	}
	
	public void StartBackgroundPulse()
	{
		pulsing = true;

		addChild(backgroundGlow);
		// Alpha follows one full sine period from 0 to 2π over a duration of 2; OnFinish chains to
		// ContinuePulse to repeat the cycle.
		pulseTween.Init( (float t)=>{backgroundGlow.Alpha = (float)System.Math.Sin(t);}, SimpleTween.EaseLinear, 0, (float)(System.Math.PI*2), 2);		
		pulseTween.OnFinish = ContinuePulse;
	}	
	
	public void ContinuePulse()
	{
		pulseTween.Init( (float t)=>{backgroundGlow.Alpha = (float)System.Math.Sin(t);}, SimpleTween.EaseLinear, 0, (float)(System.Math.PI*2), 2);		
	}

	/// <summary>
	/// Stops the tween before detaching the glow so no further alpha updates run.
	/// </summary>
	public void StopBackgroundPulse()
	{
			pulsing = false;

			pulseTween.Stop();
			removeChild(backgroundGlow);
	}

}

}
