/*
 * Holds the sequences of one skeletal animation clip and tracks the largest piece count among
 * added sequences; it can shift every sequence's texture IDs by an offset and turn the distinct
 * texture IDs of all pieces into textures.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Engine.Display
{
public class SkeletalAnimationClipData
{
	public int MaxPieces {
		get { return maxPieces; }
	}
	
	public List<SkeletalAnimationSequenceData> Sequences {
		get { return sequences; }
	}
	
	public void AddSequence(SkeletalAnimationSequenceData sequence)
	{
		// maxPieces only grows, and only here, so it covers just the sequences passed through
		// AddSequence.
		if(sequence.Pieces.Count > maxPieces)
		{
			maxPieces = sequence.Pieces.Count;
		}
		sequences.Add(sequence);
	}
	
	public void AddTextureIDOffset(int offset)
	{
		foreach(SkeletalAnimationSequenceData data in sequences)
		{
			data.AddTextureIDOffset(offset);
		}
	}
	
	public List<Texture2D> GetAllTextures()
	{
		// The set keeps each texture ID once, so a texture shared by several pieces is looked up
		// once.
		HashSet<int> uniqueIDList = new HashSet<int>();
		
		foreach(SkeletalAnimationSequenceData sequence in sequences)
		{
			foreach(SkeletalAnimationPieceSequenceData piece in sequence.Pieces)
			{
				uniqueIDList.Add(piece.Piece.TextureID);
			}
		}
		
		return uniqueIDList.Select(id => GraphicFactory.Instance.TextureManager.GetTextureByID(id)).ToList();
	}
	
	private int maxPieces;
	private List<SkeletalAnimationSequenceData> sequences = new List<SkeletalAnimationSequenceData>();
}
}
