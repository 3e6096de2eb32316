using UnityEngine;
using Engine.Core;

namespace Engine.Network
{
	/// <summary>
	/// One HTTP request in flight. The WWW carrying it is watched every frame; once it is done,
	/// Done runs. GetWWW gives the WWW for its progress.
	/// </summary>
	public class WebRequest
	{
		protected WWW www;

		public WWW GetWWW()
		{
			return www;
		}

		protected void Send(string url, WWWForm form)
		{
			www = form == null ? new WWW(url) : new WWW(url, form);
			EnterFrameManager.Instance.Add(this, CheckDone);
		}

		private void CheckDone(float timeElapsed)
		{
			if (www.isDone)
			{
				EnterFrameManager.Instance.Remove(this);
				Done();
			}
		}

		protected virtual void Done()
		{
		}
	}
}
