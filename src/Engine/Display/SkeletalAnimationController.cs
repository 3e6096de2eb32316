/*
 * Shows a skeletal clip on an owner Drawable by keeping one child Drawable per piece of the
 * current sequence, each parented under the owner's sprite. Init loads a clip and starts sequence
 * 0. InitSequence resizes the piece list, gives each piece a one-frame image and reapplies the
 * stored alpha, layer and mask, then SetFrame moves every piece to its place. Those settings are
 * stored here so pieces made later receive them too. The two callbacks tell the owner when pieces
 * were added, removed or need re-sorting, and AssignGlobalOrderValues then hands each piece its
 * draw order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// Shows a skeletal graphic on a Drawable: one sprite per piece, placed under the Drawable's
	/// GameObject and moved to the piece's place in the current frame. The pieces take their own
	/// draw order range below the Drawable's.
	/// </summary>
	public class SkeletalAnimationController
	{
		/// <summary>
		/// Raised when pieces are created or destroyed, so the owner can reserve a new draw order
		/// range.
		/// </summary>
		public Action OnNumPiecesChanged;
		/// <summary>
		/// Raised when a sequence change keeps the same piece count but the images may differ.
		/// </summary>
		public Action OnSortUpdateNeeded;

		private Drawable owner;
		private SkeletalAnimationClipData clip;
		private SkeletalAnimationSequenceData current;
		private List<Drawable> pieces = new List<Drawable>();
		private bool active;

		private float alpha = 1f;
		/// <summary>
		/// -1 means no layer was set, so new pieces keep their default layer.
		/// </summary>
		private int layer = -1;
		private bool masked;
		private int maskLayer;
		private SimpleSprite.MaskedMode maskedMode = SimpleSprite.MaskedMode.None;

		public SkeletalAnimationController(Drawable owner)
		{
			this.owner = owner;
		}

		public bool Active
		{
			get { return active; }
		}

		public int NumSequences
		{
			get { return clip == null ? 0 : clip.Sequences.Count; }
		}

		public int RequiredGlobalOrderRange
		{
			get { return pieces.Count; }
		}

		public void Init(SkeletalAnimationClipData clip)
		{
			this.clip = clip;
			active = true;
			InitSequence(0, 0);
		}

		/// <summary>
		/// Destroys every piece; the count callback fires only if there were pieces to remove.
		/// </summary>
		public void Clear()
		{
			foreach (Drawable piece in pieces)
				piece.Destroy();
			bool hadPieces = pieces.Count > 0;
			pieces.Clear();
			clip = null;
			current = null;
			active = false;
			if (hadPieces && OnNumPiecesChanged != null)
				OnNumPiecesChanged();
		}

		public int GetSequenceLength(int s)
		{
			if (clip == null || s < 0 || s >= clip.Sequences.Count)
				return 0;
			return clip.Sequences[s].NumFrames;
		}

		/// <summary>
		/// Gives each piece of sequence s its image, making or dropping piece sprites to match.
		/// </summary>
		public void InitSequence(int s, int frame)
		{
			// An out-of-range sequence leaves the current pieces and state untouched.
			if (clip == null || s < 0 || s >= clip.Sequences.Count)
				return;
			current = clip.Sequences[s];

			int count = current.Pieces.Count;
			bool countChanged = count != pieces.Count;
			while (pieces.Count < count)
			{
				Drawable piece = new Drawable();
				// Parenting under the owner's sprite makes each piece's frame place relative to
				// the owner.
				piece.GetSprite().transform.parent = owner.GetSprite().transform;
				piece.ActivateGameObject(true);
				pieces.Add(piece);
			}
			while (pieces.Count > count)
			{
				pieces[pieces.Count - 1].Destroy();
				pieces.RemoveAt(pieces.Count - 1);
			}

			for (int i = 0; i < count; i++)
			{
				SkeletalAnimationPiece image = current.Pieces[i].Piece;
				SpriteSequenceDef sequence = new SpriteSequenceDef();
				sequence.AddFrame(image.CenterPoint, image.TextureRect, image.PixelRect, image.TextureID);
				SimpleSprite sprite = pieces[i].GetSprite();
				sprite.SetSequences(new List<SpriteSequenceDef> { sequence });
				sprite.Alpha = alpha;
				if (layer != -1)
					sprite.SetLayer(layer);
				if (masked)
					sprite.SetMasked(maskLayer, maskedMode);
			}

			// At most one callback fires: the count one when pieces were added or removed,
			// otherwise the sort one.
			if (countChanged && OnNumPiecesChanged != null)
				OnNumPiecesChanged();
			else if (OnSortUpdateNeeded != null)
				OnSortUpdateNeeded();
			SetFrame(frame);
		}

		public void SetFrame(int frame)
		{
			if (current == null)
				return;
			for (int i = 0; i < pieces.Count; i++)
			{
				List<SkeletalAnimationPieceFrame> frames = current.Pieces[i].Frames;
				Drawable piece = pieces[i];
				// A frame past a piece's track hides that piece, e.g. frame 7 on a 5-frame track;
				// a negative frame hides every piece.
				if (frame < 0 || frame >= frames.Count)
				{
					piece.ActivateGameObject(false);
					continue;
				}
				SkeletalAnimationPieceFrame place = frames[frame];
				piece.ActivateGameObject(true);
				piece.X = place.X;
				piece.Y = place.Y;
				piece.ScaleX = place.ScaleX;
				piece.ScaleY = place.ScaleY;
				piece.Rotation = place.Rotation;
				piece.MatchPosition();
			}
		}

		public void AssignGlobalOrderValues(int globalOrderStart)
		{
			for (int i = 0; i < pieces.Count; i++)
				pieces[i].SetGlobalOrder(globalOrderStart - i);
		}

		public void SetAlpha(float alpha)
		{
			this.alpha = alpha;
			foreach (Drawable piece in pieces)
				piece.GetSprite().Alpha = alpha;
		}

		public void SetLayer(int layer)
		{
			this.layer = layer;
			foreach (Drawable piece in pieces)
				piece.SetLayer(layer);
		}

		public void SetMask(bool mask, int maskLayer, SimpleSprite.MaskedMode maskedMode)
		{
			masked = mask;
			this.maskLayer = maskLayer;
			this.maskedMode = maskedMode;
			foreach (Drawable piece in pieces)
			{
				if (mask)
					piece.GetSprite().SetMasked(maskLayer, maskedMode);
				else
					piece.GetSprite().Unmask();
			}
		}

		/// <summary>
		/// The shown pieces' bounds, taken through m and each piece's own place.
		/// </summary>
		public List<Rect> ChildBoundRects(Matrix4x4 m)
		{
			List<Rect> rects = new List<Rect>();
			foreach (Drawable piece in pieces)
			{
				SimpleSprite sprite = piece.GetSprite();
				// Hidden pieces and pieces with an empty mesh add no rectangle.
				if (sprite.gameObject.activeSelf && sprite.IsRendererEnabled)
					rects.Add(Utilities.Utils.TransformRect(sprite.VerticesRect, m * Utilities.Utils.MatrixFromLocalTransform(sprite.transform)));
			}
			return rects;
		}

		public List<Drawable> GetAllDrawablesUnderCoord(int x, int y)
		{
			List<Drawable> hits = new List<Drawable>();
			foreach (Drawable piece in pieces)
			{
				// InRect is false for a piece whose GameObject is inactive, so hidden pieces are
				// never reported as hit.
				if (piece.GetSprite().InRect(x, y))
					hits.Add(piece);
			}
			return hits;
		}
	}
}
