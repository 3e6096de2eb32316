using Engine.Core;
using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// A picture fetched from a web address (news images). The download runs over the frames;
	/// once it arrives the drawable takes the picture's size and keeps the texture.
	/// </summary>
	public class DrawableWebGraphic : Drawable
	{
		private WWW request;
		private string url = string.Empty;

		public Texture2D Texture;

		public DrawableWebGraphic(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				LoadFromURL(url);
			}
		}

		/// <summary>
		/// A new address drops the picture shown and any download still running.
		/// </summary>
		public void LoadFromURL(string url)
		{
			if (url == this.url && (request != null || Texture != null))
			{
				return;
			}

			EnterFrameManager.Instance.Remove(this);
			this.url = url;
			Texture = null;
			request = null;
			ClearSprite();

			if (string.IsNullOrEmpty(url))
			{
				return;
			}

			request = new WWW(url);
			EnterFrameManager.Instance.Add(this, CheckDownload);
		}

		private void CheckDownload(float timeElapsed)
		{
			if (request == null || !request.isDone)
			{
				return;
			}

			EnterFrameManager.Instance.Remove(this);
			if (string.IsNullOrEmpty(request.error))
			{
				Texture = request.texture;
				GetSprite().SetAsBox(Texture.width, Texture.height, Color.white, Color.white);
			}
			else
			{
				Debug.Log("DrawableWebGraphic: could not load " + url + ": " + request.error);
			}
			request = null;
		}
	}
}
