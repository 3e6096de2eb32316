using System.Collections.Generic;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// One sequence of a skeletal graphic: the pieces it moves and where each piece is in every
	/// frame.
	/// </summary>
	public class SkeletalAnimationSequenceData
	{
		public List<SkeletalAnimationPieceSequenceData> Pieces = new List<SkeletalAnimationPieceSequenceData>();

		/// <summary>
		/// The longest piece track.
		/// </summary>
		public int NumFrames
		{
			get
			{
				int frames = 0;
				foreach (SkeletalAnimationPieceSequenceData piece in Pieces)
					frames = Mathf.Max(frames, piece.Frames.Count);
				return frames;
			}
		}

		public void AddTextureIDOffset(int offset)
		{
			foreach (SkeletalAnimationPieceSequenceData piece in Pieces)
				piece.Piece.TextureID += offset;
		}
	}

	/// <summary>
	/// One piece's track in a sequence: the piece, and its place in each frame. A piece is hidden
	/// in the frames past the end of its track.
	/// </summary>
	public class SkeletalAnimationPieceSequenceData
	{
		public SkeletalAnimationPiece Piece;
		public List<SkeletalAnimationPieceFrame> Frames = new List<SkeletalAnimationPieceFrame>();
	}

	/// <summary>
	/// An image cut from a texture, with its registration point.
	/// </summary>
	public class SkeletalAnimationPiece
	{
		public int TextureID;
		public Rect TextureRect;
		public Rect PixelRect;
		public Vector2 CenterPoint;
	}

	/// <summary>
	/// A piece's place relative to the graphic's origin, y down like a Drawable's.
	/// </summary>
	public class SkeletalAnimationPieceFrame
	{
		public float X;
		public float Y;
		public float ScaleX = 1f;
		public float ScaleY = 1f;
		public float Rotation;
	}
}
