using System;
using System.Collections.Generic;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.FormationAbilities.FormationAbilityArrows
{
	/// <summary>
	/// The layer that shows formation ability arrows. Each arrow joins two endpoints; Update
	/// redraws them where their endpoints are now.
	/// </summary>
	public class ArrowContainer : Drawable
	{
		private static readonly Color ArrowColor = new Color(0.2f, 0.9f, 0.2f);
		private const float ArrowWidth = 10f;

		private class Arrow
		{
			public IArrowEndpoint From;
			public IArrowEndpoint To;
			public ArrowDrawable Drawable;
		}

		private static ObjectPool<ArrowDrawable> arrowPool = new ObjectPool<ArrowDrawable>();

		private List<Arrow> arrows = new List<Arrow>();

		/// <summary>
		/// Fired whenever arrows are added or cleared.
		/// </summary>
		public Action OnArrowsChanged;

		public ArrowContainer()
		{
			MouseEnabled = false;
			MouseChildren = false;
			SetGameObjectName("FormationAbilityArrows");
		}

		/// <summary>
		/// Both ends of every arrow, an endpoint once for each arrow it belongs to.
		/// </summary>
		public IEnumerable<IArrowEndpoint> AllArrowPoints
		{
			get
			{
				foreach (Arrow arrow in arrows)
				{
					yield return arrow.From;
					yield return arrow.To;
				}
			}
		}

		public void AddArrow(IArrowEndpoint from, IArrowEndpoint to)
		{
			ArrowDrawable drawable = arrowPool.GetNextObject();
			if (!drawable.HasMesh)
			{
				drawable.Init(ArrowWidth);
			}
			drawable.ColorLayer.Tint = ArrowColor;
			addChild(drawable);

			Arrow arrow = new Arrow { From = from, To = to, Drawable = drawable };
			arrows.Add(arrow);
			DrawArrow(arrow);

			if (OnArrowsChanged != null)
			{
				OnArrowsChanged();
			}
		}

		public void Update()
		{
			foreach (Arrow arrow in arrows)
			{
				DrawArrow(arrow);
			}
		}

		public void Clear()
		{
			foreach (Arrow arrow in arrows)
			{
				removeChild(arrow.Drawable);
				arrowPool.ReturnObject(arrow.Drawable);
			}
			arrows.Clear();

			if (OnArrowsChanged != null)
			{
				OnArrowsChanged();
			}
		}

		private void DrawArrow(Arrow arrow)
		{
			arrow.Drawable.DoArrowCalculations(GlobalToLocal(arrow.From.GetSourceLocationGlobal()), GlobalToLocal(arrow.To.GetTargetLocationGlobal()));
		}
	}
}
