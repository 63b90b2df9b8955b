using System.Diagnostics;
using System.Threading;
using UnityEngine.Networking;

public partial class PreviewPage
{
	/// <summary>
	/// True when a HEAD request to the URL succeeds. It waits for the answer within the frame, so
	/// the page blocks for at most the request's timeout.
	/// </summary>
	public bool URLExists(string url)
	{
		using (UnityWebRequest request = UnityWebRequest.Head(url))
		{
			request.timeout = 5;
			request.SendWebRequest();
			Stopwatch wait = Stopwatch.StartNew();
			while (!request.isDone && wait.Elapsed.TotalSeconds < request.timeout)
			{
				Thread.Sleep(1);
			}
			return request.isDone && request.result == UnityWebRequest.Result.Success;
		}
	}
}
