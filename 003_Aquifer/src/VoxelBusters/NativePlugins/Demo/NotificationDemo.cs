/*
 * Declares a notification demo with an inspector mask of notification types and a list of
 * scheduled notification IDs.
 */
using UnityEngine;
using System.Collections;
using VoxelBusters.Utility;

namespace VoxelBusters.NativePlugins.Demo
{
	public class NotificationDemo : NPDisabledFeatureDemo
	{
		[SerializeField, EnumMaskField(typeof(NotificationType))]
		private NotificationType m_notificationType;

		private ArrayList m_scheduledNotificationIDList = new ArrayList();
	}
}
