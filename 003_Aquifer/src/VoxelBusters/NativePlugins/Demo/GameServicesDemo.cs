/*
 * Declares a game services demo that holds the inspector-set leaderboard time scope and result
 * count, plus the current leaderboard and achievement selections by list index and identifier.
 */
using UnityEngine;
using VoxelBusters.Utility;

namespace VoxelBusters.NativePlugins.Demo
{
	public class GameServicesDemo : NPDisabledFeatureDemo
	{
		//	Leaderboard properties

		[SerializeField, Header("Leaderboard Properties")]
		private eLeaderboardTimeScope m_timeScope;

		[SerializeField]
		private int m_maxScoreResults = 20;

		/// <summary>
		/// Both selection indices start at -1, outside the identifier lists, which start empty.
		/// </summary>
		private int m_curLeaderboardGIDIndex = -1;

		private string[] m_leaderboardGIDList = new string[0];

		private Leaderboard m_curLeaderboard;

		private string m_curLeaderboardGID = null;

		//	Achievements

		private int m_curAchievementGIDIndex	= -1;

		private string[] m_achievementGIDList	= new string[0];

		private string m_curAchievementGID = null;

	}
}
