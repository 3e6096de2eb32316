using System;
using System.Collections.Generic;
using Engine.Display;
using Engine.Utilities;

using CrusadersGame.GameScreen;

namespace CrusadersGame.FormationAbilities
{
	/// <summary>
	/// A graphic that flies from one formation slot to another when a timed formation ability
	/// effect reaches its target. Data: "graphic_id" and "time" (seconds of flight, 0.4 if not
	/// given).
	/// </summary>
	public class FormationAbilityProjectileEffect : Drawable
	{
		private static ObjectPool<FormationAbilityProjectileEffect> pool = new ObjectPool<FormationAbilityProjectileEffect>();

		private CrusadersGameController controller;
		private float flightTime = 0.4f;
		private SimpleTween tweenX = new SimpleTween();
		private SimpleTween tweenY = new SimpleTween();

		public FormationAbilityProjectileEffect()
		{
			MouseEnabled = false;
			MouseChildren = false;
			SetGameObjectName("FormationAbilityProjectileEffect");
		}

		public static FormationAbilityProjectileEffect GetNewProjectileEffect(CrusadersGameController controller)
		{
			FormationAbilityProjectileEffect projectile = pool.GetNextObject();
			projectile.controller = controller;
			return projectile;
		}

		public void Init(Dictionary<string, object> data)
		{
			if (data.ContainsKey("graphic_id"))
			{
				LoadFromGraphicID(SafeRead.Int(data, "graphic_id"));
			}
			flightTime = data.ContainsKey("time") ? (float)SafeRead.Double(data, "time") : 0.4f;
		}

		/// <summary>
		/// Flies from the source slot to the target slot in the character layer, then goes back
		/// to the pool. Without a source slot nothing is shown.
		/// </summary>
		public void Fire(FormationSlot target, FormationSlot source)
		{
			if (source == null)
			{
				pool.ReturnObject(this);
				return;
			}

			Drawable layer = controller.GameScreen.CharacterLayer;
			VectorD from = layer.GlobalToLocal(source.GetSourceLocationGlobal());
			VectorD to = layer.GlobalToLocal(target.GetTargetLocationGlobal());

			X = (float)from.x;
			Y = (float)from.y;
			layer.addChild(this);

			tweenX.Init(UpdateX, SimpleTween.EaseLinear, (float)from.x, (float)to.x, flightTime);
			tweenY.Init(UpdateY, SimpleTween.EaseLinear, (float)from.y, (float)to.y, flightTime);
			tweenY.OnFinish = Arrived;
		}

		private void UpdateX(float value)
		{
			X = value;
		}

		private void UpdateY(float value)
		{
			Y = value;
		}

		private void Arrived()
		{
			tweenX.Stop();
			RemoveFromParent();
			pool.ReturnObject(this);
		}
	}
}
