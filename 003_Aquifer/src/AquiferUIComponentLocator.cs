/*
 * Hands out one set of scene UI references (character flow prefab, camera and audio timeline
 * tracks, flows panel, time controller and stage name label), each stored twice in the inspector
 * as a mobile copy and a desktop copy. Every property picks its copy from
 * PlatformUISelector.IsAquiferMobilePlatform at the moment it is read, so callers never branch on
 * platform themselves.
 */
using Aquifer.Core.Utilities;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.UI;

public class AquiferUIComponentLocator : Singleton<AquiferUIComponentLocator>
{
	// EXCLUSIVE UI/FOLDERS
	[SerializeField] private GameObject _characterFlowPrefabInstanceMobile;
	[SerializeField] private GameObject _characterFlowPrefabInstanceDesktop;

	[SerializeField] private TimelineTrack _cameraTrackMobile;
	[SerializeField] private TimelineTrack _cameraTrackDesktop;

	[SerializeField] private AudioTrack _audioTrackMobile;
	[SerializeField] private AudioTrack _audioTrackDesktop;

	[SerializeField] private GameObject _flowsPanelMobile;
	[SerializeField] private GameObject _flowsPanelDesktop;

	[SerializeField] private TimeController _timeControllerMobile;
	[SerializeField] private TimeController _timeControllerDesktop;

	[SerializeField] private Text _stageNameMobile;
	[SerializeField] private Text _stageNameDesktop;


	private static bool bShouldUseMobileInterface = false;

	/// <summary>
	/// Overridden only to call the base Awake, so the Singleton setup still runs.
	/// </summary>
	public override void Awake()
	{
		base.Awake();
	}

	/// <summary>
	/// The platform check runs on every read rather than once, so if IsAquiferMobilePlatform
	/// changes, later reads return the other copy; an unassigned field for the current platform
	/// makes its property return null.
	/// </summary>
	public GameObject characterFlowPrefabInstance
	{
		get { return PlatformUISelector.IsAquiferMobilePlatform ? _characterFlowPrefabInstanceMobile : _characterFlowPrefabInstanceDesktop; }
	}

	public TimelineTrack cameraTrack
	{
		get { return PlatformUISelector.IsAquiferMobilePlatform ? _cameraTrackMobile : _cameraTrackDesktop; }
	}

	public AudioTrack audioTrack
	{
		get { return PlatformUISelector.IsAquiferMobilePlatform ? _audioTrackMobile : _audioTrackDesktop; }
	}

	public GameObject flowsPanel
	{
		get { return PlatformUISelector.IsAquiferMobilePlatform ? _flowsPanelMobile : _flowsPanelDesktop; }
	}

	public TimeController timeController
	{
		get { return PlatformUISelector.IsAquiferMobilePlatform ? _timeControllerMobile : _timeControllerDesktop; }
	}

	public Text stageName
	{
		get { return PlatformUISelector.IsAquiferMobilePlatform ? _stageNameMobile : _stageNameDesktop; }
	}
}
