/*
 * Converts face-capture text into Unity animation data and back. Each text line is either a
 * blend-shape key "name,value,time" or a bone rotation "localRotation,bone,x,y,z,w,time".
 * CreateDictionaryFromTxt parses both kinds into keyframe lists keyed by curve name, with each
 * rotation split into localRotation.x/y/z/w curves. Callers turn those lists into an
 * AnimationClip, a list of RuntimeFaceData, or cached BlendshapeAssociation sets for moods,
 * stop-motion and snappy faces, which are held in static dictionaries. CreateTxtFromDictionary and
 * WriteKeyLine write curves back in the text layout, the blink-baking paths regenerate blink
 * curves and overwrite the source file, and phoneme curves are derived from thresholds on the
 * runtime curves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Aquifer.Flow;
using UnityEngine;
using Random = UnityEngine.Random;

public static class AnimationFileUtility {
	/// <summary>
	/// Shared by all callers. GenerateNotSpeakingTimes clears and refills this one list, and
	/// GetNotSpeakingTimes hands out the same instance, so a later generation changes what earlier
	/// callers hold.
	/// </summary>
	private static List<NotSpeakingSnippet> notSpeakingSnippets = new List<NotSpeakingSnippet>();

	/// <summary>
	/// Returns the result of the most recent GenerateNotSpeakingTimes call, or an empty list if
	/// that method has not run.
	/// </summary>
	public static List<NotSpeakingSnippet> GetNotSpeakingTimes() {
		return notSpeakingSnippets;
	}

	/// <summary>
	/// Parses the text line by line into curves keyed by name. Blend-shape lines become prefix+name
	/// curves whose keys stay in file order. Rotation lines are first gathered by time and are
	/// added as four component curves only after exaggeration and smoothing, so rotation curves are
	/// not smoothed or exaggerated here.
	/// </summary>
	public static Dictionary<string, List<Keyframe>> CreateDictionaryFromTxt(string text, string prefix,
		bool multiplyAmount, bool mirror, bool smooth = false,
		ExaggerationProfile exaggerateUsing = null) {
		Dictionary<string, List<Keyframe>> output = new Dictionary<string, List<Keyframe>>();

		Dictionary<float, List<JointRotation>> rotStorage = new Dictionary<float, List<JointRotation>>();

		// With multiplyAmount set, the file's 0..1 weights become the 0..100 blend-shape scale, so
		// 0.42 is stored as 42. WriteKeyLine divides by 100 to undo this.
		float multiplyValue = multiplyAmount ? 100 : 1;

		string[] readCsvFile = text.Split('\n');

		foreach (var t in readCsvFile) {
			string[] newSplits = t.Split(',');

			// A line with fewer than three fields, such as the empty piece after a trailing
			// newline, ends parsing of the whole text. Everything read before it is kept.
			if (newSplits.Length < 3) {
				Debug.Log("incomplete entry, bailing out");
				break;
			}

			// Rotation layout: field 1 is the bone name, fields 2 to 5 are x, y, z and w, and
			// field 6 is the time. All rotations at the same time share one list.
			if (newSplits[0].StartsWith("localRotation", StringComparison.OrdinalIgnoreCase)) {
				string name = newSplits[1];
				Quaternion rot = new Quaternion(float.Parse(newSplits[2], CultureInfo.InvariantCulture),
					float.Parse(newSplits[3], CultureInfo.InvariantCulture),
					float.Parse(newSplits[4], CultureInfo.InvariantCulture),
					float.Parse(newSplits[5], CultureInfo.InvariantCulture));

				if (rotStorage.ContainsKey(float.Parse(newSplits[6], CultureInfo.InvariantCulture))) {
					rotStorage[float.Parse(newSplits[6], CultureInfo.InvariantCulture)].Add(new JointRotation() {
						Name = name,
						Rotation = rot
					});
				} else {
					rotStorage.Add(float.Parse(newSplits[6], CultureInfo.InvariantCulture),
						new List<JointRotation>() {
							new JointRotation() {
								Name = name,
								Rotation = rot
							}
						});
				}
			} else {
				// Blend-shape layout: field 0 is the name, field 1 the weight and field 2 the
				// time. Repeated names append to the same curve, one key per line.
				string keyName = prefix + newSplits[0];

				float value = float.Parse(newSplits[1], CultureInfo.InvariantCulture);
				float time = float.Parse(newSplits[2], CultureInfo.InvariantCulture);
				
				Keyframe curKey = new Keyframe(time, value * multiplyValue);

				if (output.ContainsKey(keyName)) {
					output[keyName].Add(curKey);
				} else {
					output.Add(keyName, new List<Keyframe>() { curKey });
				}
			}
		}
		// Exaggeration runs before smoothing and sees only the curves present at this point, which
		// are blend shapes.
		if (exaggerateUsing != null) {
			output = BlendShapeModifiers.ExaggerateBlendShapeDictionary(output, exaggerateUsing);
		}
		// The keys are copied first because the loop writes output[key] back while it iterates.
		foreach (string key in output.Keys.ToList()) {
			List<Keyframe> list = output[key];
			if (smooth) {
				float fSmoothingValue = 0.5f; // Default smoothing value, needs to never be 0, so that the reducing resolution for blendshape of 0 works correctly

				// A shape the index does not list keeps the default.
				fSmoothingValue = ProcessingSettings.SmoothingIndex.TryGetValue(key, out float listedValue) ? listedValue : fSmoothingValue;

				// The smoothing value is scaled with the weights, so the default 0.5 becomes 50 on
				// the 0..100 scale. The SmoothingIndex lookup uses the full key, prefix included.
				list = BlendShapeModifiers.SmoothBlendShapeKeyframes(list, fSmoothingValue * multiplyValue);
			}
			output[key] = list;
		}
		Dictionary<string, Keyframe> rotationXYZW =
			new Dictionary<string, Keyframe>();

		foreach (float key in rotStorage.Keys) {
			foreach (JointRotation jrot in rotStorage[key]) {
				// One scratch dictionary is reused for every joint. Clearing it stops the previous
				// joint's four keys from being added again with the next joint.
				rotationXYZW.Clear();

				// Component curves are named "localRotation.x/bone" and so on. The later split on
				// "/" into property and bone, done by the clip builders and the writers, depends
				// on this form.
				rotationXYZW.Add("localRotation.x/" + jrot.Name,
					new Keyframe(key, jrot.Rotation.x));
				rotationXYZW.Add("localRotation.y/" + jrot.Name,
					new Keyframe(key, jrot.Rotation.y));
				rotationXYZW.Add("localRotation.z/" + jrot.Name,
					new Keyframe(key, jrot.Rotation.z));
				rotationXYZW.Add("localRotation.w/" + jrot.Name,
					new Keyframe(key, jrot.Rotation.w));

				foreach (string entryKey in rotationXYZW.Keys) {

					if (output.ContainsKey(entryKey)) {
						output[entryKey].Add(rotationXYZW[entryKey]);
					} else {
						output.Add(entryKey,
							new List<Keyframe>() { rotationXYZW[entryKey] });
					}
				}
			}
		}

		return output;
	}

	/// <summary>
	/// Uses the object's ToString() as the text and passes no exaggeration profile.
	/// </summary>
	public static Dictionary<string, List<Keyframe>> CreateDictionaryFromTxt(object csvFile, string prefix, bool multiplyAmount, bool mirror, bool smooth = false) {
		return CreateDictionaryFromTxt(csvFile.ToString(), prefix, multiplyAmount, mirror, smooth, null);
	}

	/// <summary>
	/// Writes the dictionary back as text, overwriting filepath. Values are written unscaled,
	/// unlike in WriteKeyLine, so this pairs with dictionaries read with multiplyAmount false.
	/// Rotation component curves are regrouped by time and bone, so each bone and time becomes one
	/// seven-field line after all blend-shape lines.
	/// </summary>
	public static void CreateTxtFromDictionary(Dictionary<string, List<Keyframe>> dictionary, string filepath) {
		StreamWriter sw = new StreamWriter(filepath, false);

		Dictionary<float, List<JointRotation>> rotationDic = new Dictionary<float, List<JointRotation>>();
		foreach (KeyValuePair<string, List<Keyframe>> kvp in dictionary) {
			if (kvp.Key.StartsWith("localRotation", StringComparison.OrdinalIgnoreCase)) {
				//for head, neck and tongue
				string[] parts = kvp.Key.Split('/');
				for (int i = 0; i < kvp.Value.Count; i++) {
					if (rotationDic.ContainsKey(kvp.Value[i].time)) {
						//time index exists
						if (rotationDic[kvp.Value[i].time].Any(x => x.Name == parts[1])) {
							//bone name exists
							JointRotation jointRot =
								rotationDic[kvp.Value[i].time].Find(x => x.Name == parts[1]);

							// The index is kept so that the updated rotation can be stored back
							// into the same slot of the list.
							int listIndex =
								rotationDic[kvp.Value[i].time].IndexOf(jointRot);

							switch (parts[0]) {
								case "localRotation.x":
									jointRot.Rotation = new Quaternion(kvp.Value[i].value,
										jointRot.Rotation.y, jointRot.Rotation.z,
										jointRot.Rotation.w);
									rotationDic[kvp.Value[i].time][listIndex] = jointRot;
									break;
								case "localRotation.y":
									jointRot.Rotation = new Quaternion(jointRot.Rotation.x,
										kvp.Value[i].value, jointRot.Rotation.z,
										jointRot.Rotation.w);
									rotationDic[kvp.Value[i].time][listIndex] = jointRot;
									break;
								case "localRotation.z":
									jointRot.Rotation = new Quaternion(jointRot.Rotation.x,
										jointRot.Rotation.y, kvp.Value[i].value,
										jointRot.Rotation.w);
									rotationDic[kvp.Value[i].time][listIndex] = jointRot;
									break;
								case "localRotation.w":
									jointRot.Rotation = new Quaternion(jointRot.Rotation.x,
										jointRot.Rotation.y, jointRot.Rotation.z,
										kvp.Value[i].value);
									rotationDic[kvp.Value[i].time][listIndex] = jointRot;
									break;
							}
						} else {
							// The first component seen for a bone at a given time seeds all four
							// slots with its value. The switch above then replaces each slot when
							// that component's own curve is visited.
							Quaternion quatRot = new Quaternion(kvp.Value[i].value,
								kvp.Value[i].value, kvp.Value[i].value,
								kvp.Value[i].value);

							rotationDic[kvp.Value[i].time].Add(new JointRotation() {
								Name = parts[1],
								Rotation = quatRot
							});
						}
					} else {
						//add new list
						Quaternion quatRot = new Quaternion(kvp.Value[i].value,
							kvp.Value[i].value, kvp.Value[i].value,
							kvp.Value[i].value);

						rotationDic.Add(kvp.Value[i].time, new List<JointRotation>() {
							new JointRotation() {
								Name = parts[1],
								Rotation = quatRot
							}
						});
					}
				}
			} else {
				for (int i = 0; i < kvp.Value.Count; i++) {
					// Values are written with the invariant culture, as the reader parses them.
					sw.Write(kvp.Key + "," + kvp.Value[i].value.ToString(CultureInfo.InvariantCulture) + "," +
					         kvp.Value[i].time.ToString(CultureInfo.InvariantCulture) + "\n");
				}
			}

		}

		// Rotation lines are written after every blend-shape line, grouped by time.
		foreach (KeyValuePair<float, List<JointRotation>> kvp in rotationDic) {
			foreach (JointRotation jrot in kvp.Value) {
				sw.Write("localRotation," + jrot.Name + "," + jrot.Rotation.x.ToString(CultureInfo.InvariantCulture) +
				         "," + jrot.Rotation.y.ToString(CultureInfo.InvariantCulture) + "," + jrot.Rotation.z.ToString(CultureInfo.InvariantCulture) + "," +
				         jrot.Rotation.w.ToString(CultureInfo.InvariantCulture) + "," + kvp.Key.ToString(CultureInfo.InvariantCulture) + "\n");
			}
		}

		sw.Flush();
		sw.Close();
	}

	/// <summary>
	/// Converts the object with ToString() and forwards every other argument unchanged.
	/// </summary>
	public static AnimationClip makeAnimFromTxt(string animName, UnityEngine.Object csvFile, string prefix,
		string facePath, string headPath, string neckPath,
		string twistPath, bool useSmoothing, List<emphasisEntry> emphList, bool mirror, bool editorImport = false, string specialBlendName = "", List<string> overrideList = null) {
		return makeAnimFromTxt(animName, csvFile.ToString(), prefix, facePath, headPath, neckPath, twistPath, useSmoothing, emphList, mirror, editorImport, specialBlendName, overrideList);
	}

	/// <summary>
	/// Builds an AnimationClip directly. Curves are read with values scaled to 0..100 and with the
	/// "blendShape." prefix already on each blend-shape key, and can be exaggerated by emphList.
	/// Each curve is then bound either to the face mesh or to the head, neck or twist transform.
	/// </summary>
	public static AnimationClip makeAnimFromTxt(string animName, string csvFileString, string prefix,
		string facePath, string headPath, string neckPath,
		string twistPath, bool useSmoothing, List<emphasisEntry> emphList = null, bool mirror = true, bool editorImport = false, string specialBlendName = "", List<string> overrideList = null) {
		AnimationClip loadedClip = new AnimationClip();
		loadedClip.name = animName;
		//legacy must be set to true to work in builds
		if (!editorImport) {
			loadedClip.legacy = true;
		}

		// The prefix is passed into the parser, so every blend-shape key already reads
		// "blendShape.<prefix><name>", which is the attribute name SetCurve needs on a
		// SkinnedMeshRenderer.
		prefix = "blendShape." + prefix;

		Dictionary<string, List<Keyframe>> storedAnimation =
			CreateDictionaryFromTxt(csvFileString, prefix, true, mirror, useSmoothing);

		if (emphList != null && emphList.Count > 0) {
			// Emphasis is applied after the parser's optional smoothing, so it works on the
			// smoothed curves.
			storedAnimation = BlendShapeModifiers.ExaggerateBlendShapeDictionary(storedAnimation, emphList, true);
		}

		if (specialBlendName != "") {
			//duplicates blendshape from mouthSmileL and adds it to designated blendshape
			List<Keyframe> smileKeys = storedAnimation[prefix + "mouthSmile_L"];

			foreach (Keyframe key in smileKeys) {
				if (key.value > 50) //only use if value is higher than 50%
				{
					// Maps the upper half of the smile weight onto the full range: 50 gives 0, 75
					// gives 50 and 100 gives 100.
					float newFrameValue = key.value * 2 - 100;

					Keyframe newKeyframe = new Keyframe(key.time, newFrameValue);

					List<Keyframe> blendShape;

					if (storedAnimation.TryGetValue(prefix + specialBlendName, out blendShape)) {
						Debug.Log("adding smile shape at " + newFrameValue);
						storedAnimation[prefix + specialBlendName].Add(newKeyframe);

					} else {
						storedAnimation.Add(prefix + specialBlendName, new List<Keyframe>() {newKeyframe});
						Debug.Log("adding smile shape at " + newFrameValue);
					}
				}
			}
		}

		// Overridden shapes are matched by their key with the prefix removed. With prefix
		// "blendShape.pre_", the key "blendShape.pre_mouthSmile_L" is checked as "mouthSmile_L".
		foreach (KeyValuePair<string, List<Keyframe>> entry in storedAnimation) {
			//null check just in case
			if (overrideList != null && overrideList.Count > 0 && overrideList.Contains(entry.Key.Replace(prefix, "")))
				continue; //overRide - Dosen't add pre-made loaded animations to their mood face as this would overwrite them.

			AnimationCurve curve = new AnimationCurve(entry.Value.ToArray());

			if (entry.Key.StartsWith("localRotation", StringComparison.OrdinalIgnoreCase)) {
				//for head, neck and tongue
				string[] parts = entry.Key.Split('/');
				// Only the bones head, neck and twist are bound, so curves for any other bone are
				// dropped. parts[0] names the Transform's localRotation component, and an empty
				// neck or twist path drops that curve as well.
				switch (parts[1]) {
					case "head":
						loadedClip.SetCurve(headPath, typeof(Transform), parts[0], curve);
						break;
					case "neck":
						if (neckPath != "") { //null check
							loadedClip.SetCurve(neckPath, typeof(Transform), parts[0], curve);
						}

						break;
					case "twist":
						if (twistPath != "") { //null check
							loadedClip.SetCurve(twistPath, typeof(Transform), parts[0], curve);
						}

						break;
				}
			} else {
				//for mouthCloseDown
				loadedClip.SetCurve(facePath, typeof(SkinnedMeshRenderer), entry.Key, curve);
			}
		}

		Debug.Log("done making curves");
		return loadedClip;
	}

	public static List<RuntimeFaceData> MakeRuntimeFaceDataFromTxt(UnityEngine.Object csvFile, string prefix,
		string facePath, string headPath, string neckPath,
		string twistPath, ref int blendShapeCount, bool mirror = false, bool smooth = false, ExaggerationProfile additionalExaggeration = null) 
		{
			return MakeRuntimeFaceDataFromTxt(csvFile.ToString(), prefix, facePath, headPath, neckPath, twistPath, ref blendShapeCount, mirror, smooth, additionalExaggeration, null, null);
		}

	/// <summary>
	/// Builds a list of RuntimeFaceData instead of a clip. Unlike makeAnimFromTxt, the parser gets
	/// an empty prefix, so "blendShape." plus prefix is added only to the property names at the
	/// end. blendShapeCount is reset and counts only face entries, including generated phoneme
	/// curves. With baked blinking on, blink curves are regenerated and csvFilePath is rewritten
	/// before the entries are built.
	/// </summary>
	public static List<RuntimeFaceData> MakeRuntimeFaceDataFromTxt(string csvFileString, string prefix,
		string facePath, string headPath, string neckPath,
		string twistPath, ref int blendShapeCount, bool mirror = false, bool smooth = false, ExaggerationProfile additionalExaggeration = null, Character character = null, String csvFilePath = null) {
		prefix = "blendShape." + prefix;
		blendShapeCount = 0;


		Dictionary<string, List<Keyframe>> storedAnimation =
			CreateDictionaryFromTxt(csvFileString, "", true, mirror, smooth, additionalExaggeration);


		List<RuntimeFaceData> runtimeData = new List<RuntimeFaceData>();

		Dictionary<string, List<Keyframe>> cleanedStoredAnim = new Dictionary<string, List<Keyframe>>();
		//filter effected CSV stuff with bakedBlinking
		if (character != null && csvFilePath != null && character.BakedBlinkingEnabled) {
			
		
			// The clip length is the latest last-key time across all curves, and it sets how many
			// blinks are generated.
			var clipLen = FindClipLength(storedAnimation);
			Debug.Log("AnimHelper MakeRuntimeFaceDataFromTxt is processing a " + clipLen + " long clip.");
		
			// The same list instance is stored for every blink-named curve.
			var newKeys = GenerateBlinkKeyframes(character, clipLen);

			foreach (var kvp in storedAnimation) {
				var key = kvp.Key;

				// Any key containing "blink" in any letter case is replaced, so eyeBlink_L and
				// eyeBlink_R both get the generated keys.
				if (key.ToLower().Contains("blink")) {

					cleanedStoredAnim.Add(key, newKeys);
					Debug.Log("Used generated blink anim curves for " + key);
				} else {
					//just copy them into new list

					var newList = new List<Keyframe>();
					// The copy gives the cleaned dictionary its own lists rather than sharing the
					// parsed ones.
					foreach (var frame in kvp.Value) {
						newList.Add(frame);

					}


					cleanedStoredAnim.Add(key, newList);
				}
			}

			storedAnimation = cleanedStoredAnim;

			// The file keeps the recorded curves as read, not smoothed or exaggerated, so a later
			// load processes them once again from the source; only the blinks are replaced.
			var fileAnimation = CreateDictionaryFromTxt(csvFileString, "", true, mirror);
			foreach (var key in fileAnimation.Keys.Where(k => k.ToLower().Contains("blink")).ToList()) {
				fileAnimation[key] = newKeys;
			}

			// The file is deleted and rewritten. WriteKeyLine divides weights by 100, so the file
			// stays on the 0..1 scale that the parser expects.
			if (File.Exists(csvFilePath)) {
				File.Delete(csvFilePath);
			}

			using (StreamWriter sw = new StreamWriter(csvFilePath)) {
				// The loop bound is the total key count over all curves, which covers the longest
				// curve; lines are written interleaved by key index.
				int maxLength = fileAnimation.Values.Sum(list => list.Count);
				// For each index i, every curve that still has a key i writes one line. The file
				// therefore lists keys index by index across curves rather than curve by curve,
				// and the parser regroups them by name.
				for (int i = 0; i < maxLength; i++) {
					foreach (var shapeName in fileAnimation.Keys) {
						if (i < fileAnimation[shapeName].Count) {
							WriteKeyLine(sw, fileAnimation, shapeName, i);
						}
					}
				}

			}
		}

		foreach (KeyValuePair<string, List<Keyframe>> entry in storedAnimation) {
			RuntimeFaceData anim = new RuntimeFaceData();
			anim.animationCurve = new AnimationCurve(entry.Value.ToArray());
			// ClampForever holds the first and last values outside the keyed time range.
			anim.animationCurve.preWrapMode = WrapMode.ClampForever;
			anim.animationCurve.postWrapMode = WrapMode.ClampForever;

			if (entry.Key.StartsWith("localRotation", StringComparison.OrdinalIgnoreCase)) {
				//for head, neck and tongue
				string[] parts = entry.Key.Split('/');
				anim.type = typeof(Transform);
				// propertyName is the component part, such as "localRotation.x". The bone name
				// only selects the path and transformType.
				anim.propertyName = parts[0];
				switch (parts[1]) {

					case "head":
						anim.relativePath = headPath;
						anim.transformType = FaceTransformType.Head;
						break;
					case "neck":
						if (neckPath == "") {
							// This continue skips the whole entry, so with an empty neck path no
							// neck rotation is added.
							continue;
						}
						anim.relativePath = neckPath;
						anim.transformType = FaceTransformType.Neck;
						break;
					case "twist":
						if (twistPath == "") {
							continue;
						}
						anim.relativePath = twistPath;
						anim.transformType = FaceTransformType.Twist;
						break;
				}
			} else {
				//for mouthCloseDown
				anim.type = typeof(SkinnedMeshRenderer);
				anim.relativePath = facePath;
				// The prefix is added here because the parser was given none.
				anim.propertyName = prefix + entry.Key;
				anim.transformType = FaceTransformType.Face;
				// Only face entries are counted; rotation entries are not.
				blendShapeCount++;
			}


			runtimeData.Add(anim);
		}

		// Generate phoneme blendshape curves based on thresholds:
		if (character != null && character.PhonemeBlenshapeAnimation && character.phonemeProfile != null) {
			// Length is measured on storedAnimation, which includes the regenerated blink curves
			// when baking ran.
			float clipLength = FindClipLength(storedAnimation);
			BlendshapeAssociation phonemeData =
				GeneratePhonemeBlendshapeCurves(clipLength, runtimeData, character);
		 
			foreach (KeyValuePair<string, AnimationCurve> kvp in phonemeData.blendshapeCurves) {
				
				var anim = new RuntimeFaceData();

				anim.animationCurve = kvp.Value;
				anim.animationCurve.preWrapMode = WrapMode.ClampForever;
				anim.animationCurve.postWrapMode = WrapMode.ClampForever;
				anim.relativePath = facePath;
				anim.propertyName = prefix + kvp.Key; // This should be the phoneme blendshape name.
				anim.type = typeof(SkinnedMeshRenderer);
				anim.transformType = FaceTransformType.Face;

				runtimeData.Add(anim);
				blendShapeCount++;

			}
		}

		Debug.Log("done making curves");
		return runtimeData;
	}

	/// <summary>
	/// Finds quiet stretches on the jawOpen curve only, skipping every other key. A stretch opens
	/// at a key below 35, unless that key lies within one second after the previous stretch's end.
	/// It closes at a later key of 35 or more whose next key is above 35, and it is recorded only
	/// when longer than 0.75 s.
	/// </summary>
	public static List<NotSpeakingSnippet> GenerateNotSpeakingTimes(
		Dictionary<string, List<Keyframe>> processedAnimDict) {
		notSpeakingSnippets.Clear();

		foreach (KeyValuePair<string, List<Keyframe>> kvp in processedAnimDict) {
			string blendShapeToCheck = "jawOpen";
			//mouthClose_L doesn't work, doesn't contain the jaw inverse juice woo woo
			float lowValueThreshold = 35f;

			float startTimeCounter = -1f;
			float timeToWaitFor = 0.75f;

			if (kvp.Key != blendShapeToCheck)
				continue; //skip if dictionary entry isn't the one we need to check


			for (int i = 0; i < processedAnimDict[blendShapeToCheck].Count; i++) {
				var mFrame = processedAnimDict[blendShapeToCheck][i];

				// With jawOpen keys 1.0:20, 1.5:10, 2.0:50, 2.1:60 and 2.2:70, the stretch starts
				// at 1.0. At 2.0 the next value is 60 and the length 1.0 exceeds 0.75, so the
				// stretch from 1.0 to 2.0 is added.
				if (mFrame.value < lowValueThreshold) {
					if (notSpeakingSnippets.Count == 0 ||
					    mFrame.time >
					    notSpeakingSnippets.Last().end + 1) {
						// While a stretch is open, further low keys are skipped, so the start
						// stays at the first low key.
						if (startTimeCounter >= 0)
							continue;
						startTimeCounter = mFrame.time;
						continue;
					}
				}

				float nextFrameValue = 0f;


				// The next value is read only when i+1 is below Count-1. For the last two keys it
				// stays 0, so no stretch closes there.
				if (processedAnimDict[blendShapeToCheck].Count - 1 > i + 1) {
					nextFrameValue = processedAnimDict[blendShapeToCheck][i + 1].value;
				}


				if (startTimeCounter != -1 && nextFrameValue > lowValueThreshold) {
					if (mFrame.time - startTimeCounter > timeToWaitFor) {
						notSpeakingSnippets.Add(new NotSpeakingSnippet(startTimeCounter, mFrame.time, mFrame.time - startTimeCounter));
						Debug.Log(string.Format("Low-weight section: start={0:F3}, end={1:F3}, duration={2:F3}", startTimeCounter,
							mFrame.time, mFrame.time - startTimeCounter));
					}

					// The start is cleared whenever the closing condition holds, even if the
					// stretch was too short to record.
					startTimeCounter = -1f;
				}
			}

		}
		

		return notSpeakingSnippets;
	}

	/// <summary>
	/// Re-parses the text scaled to 0..100 but without smoothing or exaggeration, regenerates every
	/// blink curve for the character, and rewrites csvFilePath through WriteKeyLine. The rewritten
	/// file keeps the other curves as they were read.
	/// </summary>
	public static void ReBakeBlinks(Character character, string csvFilePath) {
		if (character == null || string.IsNullOrEmpty(csvFilePath)) {
			Debug.Log("Unable to rebake blinks, invalid input.");
			return;
		}

		var text = GetFileData(csvFilePath);
		var storedAnimation =
			CreateDictionaryFromTxt(text, "", true, false, false);
		
		var clipLen = FindClipLength(storedAnimation);

		

		// GenerateBlinkKeyframes returns an empty list when baked blinking is off or BlinkRate is
		// zero or less, and that empty list then replaces each blink curve.
		var newKeys = GenerateBlinkKeyframes(character, clipLen);

		Dictionary<string, List<Keyframe>> cleanedStoredAnim = new Dictionary<string, List<Keyframe>>();
		
		foreach (var kvp in storedAnimation) {
			var key = kvp.Key;

			if (key.ToLower().Contains("blink")) {

				cleanedStoredAnim.Add(key, newKeys);
			} else {
				//just copy them into new list

				var newList = new List<Keyframe>();
				foreach (var frame in kvp.Value) {
					newList.Add(frame);

				}


				cleanedStoredAnim.Add(key, newList);
			}
		}

		
		if (File.Exists(csvFilePath)) {
			File.Delete(csvFilePath);
		}


		using (StreamWriter sw = new StreamWriter(csvFilePath)) {
			// The total key count bounds the index, and lines are written index by index across
			// curves, as in MakeRuntimeFaceDataFromTxt.
			int maxLength = cleanedStoredAnim.Values.Sum(list => list.Count);
			for (int i = 0; i < maxLength; i++) {
				foreach (var shapeName in cleanedStoredAnim.Keys) {
					if (i < cleanedStoredAnim[shapeName].Count) {
						WriteKeyLine(sw, cleanedStoredAnim, shapeName, i);
					}
				}
			}
		}
		 Debug.Log("Done rebaking Blinks");
	}

	/// <summary>
	/// Writes key i of a curve in the layout CreateDictionaryFromTxt reads: "name,value,time" with
	/// the value back on the 0..1 scale, or for a bone's rotation one
	/// "localRotation,bone,x,y,z,w,time" line at its x curve (the y, z and w curves write nothing).
	/// </summary>
	static void WriteKeyLine(StreamWriter sw, Dictionary<string, List<Keyframe>> curves, string shapeName, int i) {
		// For a rotation only the x curve writes, reading y, z and w at the same index i, so the
		// four component curves must hold at least as many keys as the x curve.
		var keyframe = curves[shapeName][i];
		if (!shapeName.StartsWith("localRotation", StringComparison.OrdinalIgnoreCase)) {
			sw.WriteLine(shapeName + "," + (keyframe.value / 100f).ToString(CultureInfo.InvariantCulture) + "," +
			             keyframe.time.ToString(CultureInfo.InvariantCulture));
		} else if (shapeName.StartsWith("localRotation.x/", StringComparison.OrdinalIgnoreCase)) {
			string bone = shapeName.Substring("localRotation.x/".Length);
			var xyzw = new[] { "x", "y", "z", "w" }.Select(c => curves["localRotation." + c + "/" + bone][i].value.ToString(CultureInfo.InvariantCulture));
			sw.WriteLine("localRotation," + bone + "," + string.Join(",", xyzw) + "," + keyframe.time.ToString(CultureInfo.InvariantCulture));
		}
	}




	/// <summary>
	/// Builds one blink curve on the 0..100 scale. Each blink rises from 0 at its time to 100 after
	/// half of BlinkLength and falls back to 0 at BlinkLength. A clip no longer than BlinkRate gets
	/// a single blink at its middle. Otherwise there are floor(clipLen / BlinkRate) nominal times
	/// i*BlinkRate, each given a value drawn by getRandomFloat from the range ±BlinkRandomOffset
	/// around it and kept only if above 0. For example, clipLen 10 and BlinkRate 3 give nominal
	/// times 0, 3 and 6.
	/// </summary>
	public static List<Keyframe> GenerateBlinkKeyframes(Character character, float clipLen) {
		List<Keyframe> keyframes = new List<Keyframe>( );
		
		var blinkTimes = new List<float>();

		if (!character.BakedBlinkingEnabled || character.BlinkRate <= 0) {
			return keyframes;
		}
		if (clipLen <= character.BlinkRate) {
			blinkTimes.Add(clipLen/2);
		} else {
			for (int i = 0; i < (int)(clipLen / character.BlinkRate); i++) {
				float time = character.BlinkRate * i;
				time = AquiferSGHelper.getRandomFloat(time - character.BlinkRandomOffset, time + character.BlinkRandomOffset);
				if (time > 0) {
					blinkTimes.Add(time);
				}
			} 
		}

		for (int i = 0; i < blinkTimes.Count; i++) {
			Keyframe startKeyframe = new Keyframe(blinkTimes[i], 0);
			Keyframe endKeyframe = new Keyframe(blinkTimes[i] + character.BlinkLength/2, 100);
			Keyframe midKeyframe = new Keyframe(blinkTimes[i] + character.BlinkLength, 0);

			keyframes.Add(startKeyframe);
			keyframes.Add(endKeyframe);
			keyframes.Add(midKeyframe);
		}


		return keyframes;
	}

	/// <summary>
	/// Returns the largest last-key time across all curves, or 0 for an empty dictionary or one
	/// whose lists are all empty. It reads each list's final entry, so it assumes the keys are
	/// stored in time order.
	/// </summary>
	public static float FindClipLength(Dictionary<string, List<Keyframe>> animDictionary) {
		float maxLength = 0f;

		foreach (var kvp in animDictionary) {
			if (kvp.Value.Count > 0) {
				float lastFrameTime = kvp.Value[kvp.Value.Count - 1].time;
				maxLength = Mathf.Max(maxLength, lastFrameTime);
			}
		}

		return maxLength;
	}
	
	/// <summary>
	/// Round-trips the file through the parser and writer without scaling, which rewrites it in the
	/// writer's layout: blend-shape lines first, then one line per bone and time. Only lines before
	/// the first short line are written back, since parsing stops there.
	/// </summary>
	public static void ThinFaceData(string filePath) {
		if (!File.Exists(filePath)) {
			Debug.LogErrorFormat("Tried to thin face animation data, but found no file at {0}", filePath);
			return;
		}

		var dictionary = CreateDictionaryFromTxt(File.ReadAllText(filePath), "", false, false);

		CreateTxtFromDictionary(dictionary, filePath);
	}

	#region Moods

	/// <summary>
	/// Replaced as a whole by each MakeMoodAnimationCurvesFromTxt call.
	/// </summary>
	public static Dictionary<string, BlendshapeAssociation> loadedMoodFaces =
		new Dictionary<string, BlendshapeAssociation>();

	/// <summary>
	/// For each mood, every face file and the base face become one BlendshapeAssociation keyed by
	/// characterName + mood.Name + file name. When two share a key, the first is kept and the
	/// duplicate is logged. Each curve gets an extra key 0.25 s after its last key carrying the
	/// first key's value, so the curve returns to its starting weight.
	/// </summary>
	public static Dictionary<string, BlendshapeAssociation> MakeMoodAnimationCurvesFromTxt(List<CharacterData> characterDatas) {
		Dictionary<string, BlendshapeAssociation> output = new Dictionary<string, BlendshapeAssociation>();

		//hard-coded settings for now
		const bool mirror = false;
		const bool smooth = false;

		foreach (var characterData in characterDatas) {
			// Null entries are logged and skipped rather than stopping the whole load.
			if (characterData == null) {
				Debug.LogError($"Missing character data in characterDatas");
				continue;
			}
			foreach (Mood mood in characterData.Moods) {
				if (mood == null) {
					Debug.LogError($"Missing mood in character data \"{characterData.name}\" moods");
					continue;
				}
				foreach (var csvFile in mood.MoodFaces) {
					var curDictionary = CreateDictionaryFromTxt(csvFile.text, "", true, mirror, smooth);

					BlendshapeAssociation curAssociation = new BlendshapeAssociation();

					foreach (KeyValuePair<string, List<Keyframe>> kvp in curDictionary) {
						AnimationCurve curve = new AnimationCurve(curDictionary[kvp.Key.ToString()].ToArray());
						curve.AddKey(curve.keys[curve.keys.Count() - 1].time + 0.25f, curve.keys[0].value);

						curAssociation.blendshapeCurves.Add(kvp.Key.ToString(), curve);
					}

					if (!output.ContainsKey(characterData.characterName + mood.Name + csvFile.name)) {
						output.Add(characterData.characterName + mood.Name + csvFile.name, curAssociation);
					} else {
						Debug.Log(
							$"mood faces already contains key : {characterData.characterName + mood.Name + csvFile.name}");
					}
				}
				// The base face is skipped when it is missing or its text is empty.
				if (mood.BaseFace != null && !String.IsNullOrEmpty(mood.BaseFace.text)) {
					var curDictionary =
						CreateDictionaryFromTxt(mood.BaseFace.text, "", true, mirror, smooth);

					BlendshapeAssociation curAssociation = new BlendshapeAssociation();

					foreach (KeyValuePair<string, List<Keyframe>> kvp in curDictionary) {
						AnimationCurve curve = new AnimationCurve(curDictionary[kvp.Key.ToString()].ToArray());
						curve.AddKey(curve.keys[curve.keys.Count() - 1].time + 0.25f, curve.keys[0].value);

						curAssociation.blendshapeCurves.Add(kvp.Key.ToString(), curve);
					}

					if (!output.ContainsKey(characterData.characterName + mood.Name + mood.BaseFace.name)) {
						output.Add(characterData.characterName + mood.Name + mood.BaseFace.name, curAssociation);
					} else {
						Debug.Log(
							$"mood faces already contains key : {characterData.characterName + mood.Name + mood.BaseFace.name}");
					}
				}
			}
		}


		loadedMoodFaces = output;
		return output;
	}

	#endregion

	#region Stop Motion / Snap faces

	/// <summary>
	/// Cache shared by all characters, with entries keyed by CharacterName plus a face name.
	/// </summary>
	public static Dictionary<string, BlendshapeAssociation> loadedStopMotionFaces =
		new Dictionary<string, BlendshapeAssociation>();

	/// <summary>
	/// Returns the cache at once if this character's closed-mouth face is already stored. A
	/// character without a closed-mouth face has its faces re-parsed on each call, and the
	/// ContainsKey checks then stop repeat adds.
	/// </summary>
	public static Dictionary<string, BlendshapeAssociation> MakeStopMotionAnimationCurvesFromTxt(Character character) {
		if (loadedStopMotionFaces.ContainsKey(character.CharacterName + "closedMouthFace")) {
			return loadedStopMotionFaces;
		}

		//hard-coded settings for now
		const bool mirror = false;
		const bool smooth = false;

		if (character.stopMotionProfile.closedMouthFace != null) {
			var closedMouthAnim = CreateDictionaryFromTxt(character.stopMotionProfile.closedMouthFace, "", true, mirror, smooth);

			BlendshapeAssociation snapAssociation = new BlendshapeAssociation();

			foreach (KeyValuePair<string, List<Keyframe>> kvp in closedMouthAnim) {
				AnimationCurve curve = new AnimationCurve(closedMouthAnim[kvp.Key.ToString()].ToArray());
				// As with mood faces, a closing key 0.25 s past the last key repeats the first
				// value.
				curve.AddKey(curve.keys[curve.keys.Count() - 1].time + 0.25f, curve.keys[0].value);

				snapAssociation.blendshapeCurves.Add(kvp.Key.ToString(), curve);
			}

			if (!loadedStopMotionFaces.ContainsKey(character.CharacterName + "closedMouthFace")) {
				loadedStopMotionFaces.Add(character.CharacterName + "closedMouthFace", snapAssociation);
			} else {
				Debug.Log(
					$"stop motion faces already contains key : {character.CharacterName + "closedMouthFace"}");
			}
		}
		
		foreach (var stopMotionFace in character.stopMotionProfile.faces) {
			if (stopMotionFace.faceFile != null) {
				var curDictionary =
					CreateDictionaryFromTxt(stopMotionFace.faceFile.text, "", true, mirror, smooth);

				BlendshapeAssociation curAssociation = new BlendshapeAssociation();

				foreach (KeyValuePair<string, List<Keyframe>> kvp in curDictionary) {
					AnimationCurve curve = new AnimationCurve(curDictionary[kvp.Key.ToString()].ToArray());
					curve.AddKey(curve.keys[curve.keys.Count() - 1].time + 0.25f, curve.keys[0].value);

					curAssociation.blendshapeCurves.Add(kvp.Key.ToString(), curve);
				}

				if (!loadedStopMotionFaces.ContainsKey(character.CharacterName + stopMotionFace.faceFile.name)) {
					loadedStopMotionFaces.Add(character.CharacterName + stopMotionFace.faceFile.name, curAssociation);
				} else {
					Debug.Log(
						$"stop motion faces already contains key : {character.CharacterName + stopMotionFace.faceFile.name}");
				}
			}
		}
		
		return loadedStopMotionFaces;
	}

	/// <summary>
	/// Holds the snappy faces of one character at a time.
	/// </summary>
	public static Dictionary<string, BlendshapeAssociation> loadedSnappyFaces =
		new Dictionary<string, BlendshapeAssociation>();

	public static Dictionary<string, BlendshapeAssociation> MakeSnappyAnimationCurvesFromTxt(Character character) {
		
		
		// Cleared on each call, so the faces of any character loaded earlier are dropped.
		loadedSnappyFaces.Clear( );
		
		foreach (var snappyFace in character.snappyProfile.faces) {
			if (snappyFace.faceFile != null) {
				//hard-coded settings for now
				const bool mirror = false;
				const bool smooth = false;
				
				var curDictionary =
					CreateDictionaryFromTxt(snappyFace.faceFile.text, "", true, mirror, smooth);

				BlendshapeAssociation curAssociation = new BlendshapeAssociation();

				foreach (KeyValuePair<string, List<Keyframe>> kvp in curDictionary) {
					AnimationCurve curve = new AnimationCurve(curDictionary[kvp.Key.ToString()].ToArray());
					curve.AddKey(curve.keys[curve.keys.Count() - 1].time + 0.25f, curve.keys[0].value);

					curAssociation.blendshapeCurves.Add(kvp.Key.ToString(), curve);
				}

				if (!loadedSnappyFaces.ContainsKey(character.CharacterName + snappyFace.faceFile.name)) {
					loadedSnappyFaces.Add(character.CharacterName + snappyFace.faceFile.name, curAssociation);
				} else {
					Debug.Log(
						$"stop motion faces already contains key : {character.CharacterName + snappyFace.faceFile.name}");
				}
			}
		}

		return loadedSnappyFaces;
	}

	#endregion

	/// <summary>
	/// Returns the file's contents when input names an existing file; otherwise input itself is
	/// returned as the text.
	/// </summary>
	public static String GetFileData(String input) {
		if (File.Exists(input)) {
			return File.ReadAllText(input);    
		}
		return input;
		
	}
	
	
	/// <summary>
	/// Works in three passes at 0.01 s steps. First, each phoneme gets a step curve that is 100
	/// where every one of its thresholds is met by the matching runtime curve, and 0 elsewhere.
	/// Second, at each step the phoneme with the highest priorityModifier among those above 0 (ties
	/// broken by value) is blended toward 100, and all others toward 0. Third, a three-point
	/// average softens the result.
	/// </summary>
	public static BlendshapeAssociation GeneratePhonemeBlendshapeCurves(float clipDuration, List<RuntimeFaceData> faceData, Character curCharacter) {
		BlendshapeAssociation phonemeAssociation = new BlendshapeAssociation();
		float timeStep = 0.01f; // adjust as needed for smoothness
		//create isolated curves
		foreach (PhonemeFace phonemeFace in curCharacter.phonemeProfile.phonemeFaces) {
			phonemeAssociation.blendshapeCurves[phonemeFace.phonemeBlendshapeName] = new AnimationCurve();
			float time = 0f;
			// Samples run from 0 while time is below clipDuration, so the last sample falls less
			// than one step before the end.
			while (time < clipDuration) {
				bool allMet = true;
				
				foreach (var threshold in phonemeFace.thresholds) {
					// The first entry whose propertyName contains the target name, ignoring case,
					// is tested, so a target "jawOpen" matches "blendShape.jawOpen".
					RuntimeFaceData rbsData = faceData.FirstOrDefault(x => x.propertyName.IndexOf(threshold.targetBlendshapeName, StringComparison.OrdinalIgnoreCase) >= 0);

					if (rbsData.animationCurve != null) {
						//if the runtime blendshape data doesn't have a matching name then it'll default to full weight on the blendshape

						if (rbsData.animationCurve.Evaluate(time) < threshold.threshold) {
							allMet = false;
						}
					}
				}

				if (allMet) {
					phonemeAssociation.blendshapeCurves[phonemeFace.phonemeBlendshapeName].AddKey(new Keyframe(time, 100f));
				} else {
					phonemeAssociation.blendshapeCurves[phonemeFace.phonemeBlendshapeName].AddKey(new Keyframe(time, 0f));
				}

				time += timeStep;
			}
		}
		
		// Foramting the isolated curves per frame
		BlendshapeAssociation finalAssociation = new BlendshapeAssociation();
		var valuesPerFrame = new Dictionary<string, (float Value, float Priority)>();
		float maxBlendSpeed = curCharacter.phonemeProfile.maxBlendSpeed;
		float minBlendSpeed = curCharacter.phonemeProfile.minBlendSpeed;

		// Each frame reads the blended result of the frame before it from finalAssociation, so
		// frames must be processed in increasing time.
		for (float time = 0f; time <= clipDuration; time += timeStep) {
			
			// clear last frame’s data
			valuesPerFrame.Clear();

			// gather the current values
			foreach (PhonemeFace phonemeFace in curCharacter.phonemeProfile.phonemeFaces) {
				
				float v = phonemeAssociation
					.blendshapeCurves[phonemeFace.phonemeBlendshapeName]
					.Evaluate(time);

				// Only phonemes whose isolated curve is above 0 at this time compete for the
				// frame.
				if (v > 0) {
					valuesPerFrame[phonemeFace.phonemeBlendshapeName]
						= (v, phonemeFace.priorityModifier);
				}
				
			}

			if (valuesPerFrame.Count > 0) {
				var topEntry = valuesPerFrame
					   .OrderByDescending(x => x.Value.Priority)
					   .ThenByDescending(x => x.Value.Value)
					   .First();
				
				string winningPhoneme = topEntry.Key;

				foreach (PhonemeFace phonemeFace in curCharacter.phonemeProfile.phonemeFaces) {
					string phonemeName = phonemeFace.phonemeBlendshapeName;
					
					var prev = finalAssociation.blendshapeCurves
						.ContainsKey(phonemeName)
							? finalAssociation.blendshapeCurves[phonemeName].Evaluate(Mathf.Max(0f, time - timeStep))
							: 0f;
					
					float target = (phonemeName == winningPhoneme) ? 100f : 0f;

					//delta: how far we must travel this frame
					float delta = Mathf.Abs(target - prev);
					//remaining: how much time remains until clip end
					float remaining = clipDuration - time;
					
					// 1) Compute the "ideal" blend rate: fraction-of-delta ÷ frames-left → units/sec
					float idealRate = Mathf.Clamp01(delta / 100f)
					                  * (maxBlendSpeed / remaining);

					// Example: with prev 0, target 100, maxBlendSpeed 5, minBlendSpeed 10 and 2 s
					// left, idealRate is 1 × 5/2 = 2.5, blendSpeed is 10 and the Lerp factor is 10
					// × 0.01 = 0.1, giving 10. Near the end, remaining shrinks, idealRate grows
					// and the factor reaches 1, which snaps the weight to its target.
					float blendSpeed = Mathf.Max(minBlendSpeed, idealRate);

					float blended = Mathf.Lerp(prev, target, blendSpeed * timeStep);


					if (!finalAssociation.blendshapeCurves.TryGetValue(phonemeName, out var phonemeCurve)) {
						phonemeCurve = new AnimationCurve();
						finalAssociation.blendshapeCurves[phonemeName] = phonemeCurve;
					}

					phonemeCurve.AddKey(new Keyframe(time, blended));
					
				}
				
			} else {
				// none passed → zero everything out
				foreach (var phonemeFace in curCharacter.phonemeProfile.phonemeFaces) {
					string phonemeName = phonemeFace.phonemeBlendshapeName;
					if (!finalAssociation.blendshapeCurves.ContainsKey(phonemeName)) {
						finalAssociation.blendshapeCurves[phonemeName] = new AnimationCurve();
					}

					// These zeros are written directly, without blending, so a frame with no
					// passing phoneme drops every weight to 0 at once.
					finalAssociation.blendshapeCurves[phonemeName].AddKey(new Keyframe(time, 0f));
				}
			}
			
		}

		//smooth out the blendshape weights using moving average
		foreach (PhonemeFace phonemeFace in curCharacter.phonemeProfile.phonemeFaces) {
			AnimationCurve curve = finalAssociation.blendshapeCurves[phonemeFace.phonemeBlendshapeName];
			// The first and last keys are left as they are. Because curve.keys is read anew on
			// each iteration, prev is the value already averaged at i-1, so the values 0, 0, 100,
			// 100 become 0, 33.3, 77.8, 100.
			for (int i = 1; i < curve.keys.Length - 1; i++) {
				Keyframe prev = curve.keys[i - 1];
				Keyframe next = curve.keys[i + 1];
				Keyframe current = curve.keys[i];
				// Calculate the moving average (including current frame)
				float avg = (prev.value + current.value + next.value) / 3f;
				curve.MoveKey(i, new Keyframe(current.time, avg));
			}
		}

		return finalAssociation;
	}
}
