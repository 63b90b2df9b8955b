/*
 * Rewrites an FBX document's animation so that it carries one take built from the shared NodeData
 * keys, then writes the result to disk. ExportFbxFile works out the output path on a background
 * thread and runs ReadFbxFile. ReadFbxFile loads the file and indexes its connections through
 * CreateConnectionList. It then sets up the animation stack and layer, the bone rotation curves
 * and the blend-shape DeformPercent curves. Curves not written in the run are removed with their
 * connections, and then the Definitions counts, GlobalSettings time span, Takes and Documents
 * nodes are brought in line. CreateGUID only avoids the file's ids after CreateConnectionList has
 * filled IdList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FbxFileUtils {
	public class ExportFbx {
		/// <summary>
		/// Holds every id seen in the connections plus every id handed out by CreateGUID;
		/// CreateConnectionList replaces it as a whole.
		/// </summary>
		private static List<long> IdList = new List<long>();

		/// <summary>
		/// Set false when an export starts and true only after FbxIO.WriteFbx returns, so callers
		/// can poll it; if reading or writing throws, it is not set.
		/// </summary>
		public static bool ExportComplete;
		/// <summary>
		/// Maps a parent id to its child ids, built from the Connections node as read; ReadFbxFile
		/// uses it to find curve nodes under a blend-shape channel and curves under a curve node.
		/// </summary>
		public static Dictionary<long, List<long>> ConnectionDict;
		/// <summary>
		/// ReadFbxFile sets this true on every call, which picks removing unkept curves over
		/// stretching NodeData.KeyEnd.
		/// </summary>
		public static bool onlyNewCurves;
		public static bool isBinary;
		/// <summary>
		/// Returns at once and does its work on a new thread, which edits the captured parameters.
		/// For example, fbxWriteDir "out" and modelName "/Face" give "out/Face.fbx".
		/// </summary>
		public static void ExportFbxFile(string takeNameInput, string blendShapePrefix, string fbxReadPath,
			string fbxWriteDir, string modelName, string headName, string neckName, string twistName, bool binary) {
			ExportComplete = false;
			Thread threadExport = new Thread(() => {
				// A leading slash is dropped so the name joins the directory without a doubled
				// separator; an empty modelName goes on to the empty-name fallback below.
				if (!string.IsNullOrEmpty(modelName) && modelName[0] == '/') {
					modelName = modelName.Substring(1);
				}

				// Adds a trailing slash so that the file name can be appended directly.
				if (!fbxWriteDir.EndsWith("/", true, null)) {
					fbxWriteDir += "/";
				}

				string fbxWritePath;
				if (string.IsNullOrEmpty(modelName)) {
					// With no model name, the read file's name is reused, taken from its last '/'
					// onward with that slash included.
					fbxWritePath = fbxWriteDir + fbxReadPath.Substring(fbxReadPath.LastIndexOf('/'));
				}
				else {
					fbxWritePath = fbxWriteDir + modelName;
				}

				// The check ignores case, so "Face.FBX" is kept as it is and "Face" becomes
				// "Face.fbx".
				if (!fbxWritePath.EndsWith(".fbx", true, null)) fbxWritePath += ".fbx";
				var fbx = ReadFbxFile(fbxReadPath, takeNameInput, blendShapePrefix, headName, neckName, twistName);
				FbxIO.WriteFbx(fbx, fbxWritePath, binary);
				ExportComplete = true;
			});

			threadExport.Start();
		}

		/// <summary>
		/// Edits the loaded document in place and returns it. NodeData must already hold the keys
		/// and names, and the file needs Objects, Connections, Definitions and a BlendShape
		/// deformer.
		/// </summary>
		public static FbxDocument ReadFbxFile(string path, string takeName, string prefixInput, string headName,
			string neckName, string twistName) {
			onlyNewCurves = true;
			// Collects the id of each curve written or created in this call; any AnimationCurve
			// not listed here is deleted near the end.
			var keepAnimCurves = new List<long>();
			if (path == null)
				throw new ArgumentNullException(nameof(path));
			var document = FbxIO.ReadFbx(path);
			var objects = document["Objects"];
			var connections = document["Connections"];
			// Must run before any CreateGUID call here, so new ids avoid ones in the file; links
			// added later in this method are not in ConnectionDict.
			CreateConnectionList(connections);
			var definitions = document["Definitions"];

			
			var objectList = objects.Nodes;
			// An existing stack is renamed to the take and its properties are replaced by a span
			// from 0 to NodeData.KeyEnd; otherwise an equal stack is added with a fresh id.
			var animStack = objects["AnimationStack"]; // AnimationStack
			if(animStack is not null) {
				var nameData = "AnimStack::" + takeName;
				animStack.Properties[1] = nameData;
				animStack.Nodes = new List<FbxNode> {
					new FbxNode {
						Name = "Properties70", Nodes = new List<FbxNode> {
							new FbxNode {
								Name = "P",
								Properties = new List<object> {"LocalStart", "KTime", "Time", "", 0L}
							},
							new FbxNode {
								Name = "P",
								Properties = new List<object> {"LocalStop", "KTime", "Time", "", NodeData.KeyEnd}
							},
							new FbxNode {
								Name = "P",
								Properties = new List<object> {"ReferenceStart", "KTime", "Time", "", 0L}
							},
							new FbxNode {
								Name = "P",
								Properties = new List<object> {"ReferenceStop", "KTime", "Time", "", NodeData.KeyEnd}
							}
						}
					}
				};
			}
			else {
				objects.Nodes.Add(new FbxNode() {
					Name = "AnimationStack", Properties = new List<object> {CreateGUID(), "AnimStack::" + takeName, ""},
					Nodes = new List<FbxNode> {
						new FbxNode {
							Name = "Properties70", Nodes = new List<FbxNode> {
								new FbxNode {
									Name = "P",
									Properties = new List<object> {"LocalStart", "KTime", "Time", "", 0L}
								},
								new FbxNode {
									Name = "P",
									Properties = new List<object> {"LocalStop", "KTime", "Time", "", NodeData.KeyEnd}
								},
								new FbxNode {
									Name = "P",
									Properties = new List<object> {"ReferenceStart", "KTime", "Time", "", 0L}
								},
								new FbxNode {
									Name = "P",
									Properties = new List<object> {"ReferenceStop", "KTime", "Time", "", NodeData.KeyEnd}
								}
							}
						}
					}
				});

				
			}

			// A missing layer is created with one null child and linked to the stack ensured
			// above.
			if (objects["AnimationLayer"] == null) {
				objects.Nodes.Add(new FbxNode() {
					Name = "AnimationLayer",
					Properties = new List<object> {CreateGUID(), "AnimLayer::BaseLayer", ""},
					Nodes = new List<FbxNode> {null}
				});
				// An OO link joins object to object, listing the child id first and then the
				// parent.
				connections.Nodes.Add(new FbxNode() {
					Name = "C",
					Properties = new List<object> {"OO", objects["AnimationLayer"].Value, objects["AnimationStack"].Value}
				});
			}
			// Rotations are applied only when ModelRots has data. It must then have a "head",
			// "neck" or "twist" entry for each bone name given, each with a "k" key-time list and
			// "X", "Y", "Z" value lists.
			if (NodeData.ModelRots.Any()) {
				var boneList = new List<string> {headName, neckName, twistName};
				
				var animMrList = NodeData.ModelRots;
				// Re-keys the rotation data by the scene's bone names, so if headName is "Bone01"
				// the head data is stored under "Bone01"; two equal non-empty names make Add
				// throw.
				var animMrListFiltered = new Dictionary<string, Dictionary<string, List<object>>>();

				if (!string.IsNullOrEmpty(headName)) {
					animMrListFiltered.Add(headName, animMrList["head"]);
				}

				if (!string.IsNullOrEmpty(neckName)) {
					animMrListFiltered.Add(neckName, animMrList["neck"]);
				}

				if (!string.IsNullOrEmpty(twistName)) {
					animMrListFiltered.Add(twistName, animMrList["twist"]);
				}

				// For each named bone found as a "Model::" object, its Lcl Rotation curve node is
				// reused and its X, Y and Z curves are replaced or added. If no such node is
				// connected, one is created and linked to the model and the layer, with three new
				// curves.
				foreach (var name in boneList) {
					if (!string.IsNullOrEmpty(name)) {
						string[] dims = {"X", "Y", "Z"};
						var modelNode = objectList
							.FirstOrDefault(n => n != null && n.Properties[1].ToString() == "Model::" + name);
						if (modelNode != null) {
							// Finds the connection whose parent is the model and whose property is
							// Lcl Rotation; its Properties[1] is the curve node id.
							var acnId = connections.Nodes.FirstOrDefault(x => x != null && x.Properties[2].Equals(modelNode.Value) &&
							                                                  x.Properties.Count > 3 && x.Properties[3].ToString() == "Lcl Rotation");
							if (acnId != null) {
								var acn = objectList.FirstOrDefault(n =>
									n != null && n.Name == "AnimationCurveNode" && n.Value.Equals(acnId.Properties[1]));
								if (acn != null) {
									var animPropDict = animMrListFiltered[name];
									foreach (var dim in dims) {
										// An OP link joins an object to a property, listing child,
										// parent and then the property name, here d|X, d|Y or d|Z.
										var acId = connections.Nodes.FirstOrDefault(x =>
											x != null && x.Properties[2].Equals(acn.Value) &&
											x.Properties[3].ToString() == "d|" + dim);
										if (acId != null) {
											var ac = objectList.FirstOrDefault(n => n != null && n.Value.Equals(acId.Properties[1]));
											// Replacing at the same index keeps the object order.
											int acIndex = objectList.FindIndex(i => i.Value == ac.Value);
											// The curve keeps its id and takes this bone's keys.
											objectList[acIndex] = new AnimCurve((long) ac.Value, (animPropDict["k"]).Cast<long>().ToArray(), (animPropDict[dim]).Cast<float>().ToArray());
											keepAnimCurves.Add((long) ac.Value);
										}
										else {
											AnimCurve animCurve = new AnimCurve((animPropDict["k"]).Cast<long>().ToArray(),
												(animPropDict[dim]).Cast<float>().ToArray());
											objectList.Add(animCurve);
											connections.Nodes.Add(new FbxNode() {
												Name = "C",
												Properties = new List<object> {"OP", animCurve.Id, acn.Value, "d|" + dim}
											});
											keepAnimCurves.Add((long) animCurve.Value);
										}
									}
								}
							}
							else {
								// The new curve node is linked both to the model's rotation and to
								// the animation layer.
								var acn = new AnimCurveNode();
								objects.Nodes.Add(acn);
								connections.Nodes.Add(new FbxNode() {
									Name = "C",
									Properties = new List<object> {"OP", acn.Id, modelNode.Value, "Lcl Rotation"}
								}); //Lcl Rotation
								connections.Nodes.Add(new FbxNode() {
									Name = "C", Properties = new List<object> {"OO", acn.Id, objects["AnimationLayer"].Value}
								});
								var animPropDict = animMrListFiltered[name];
								foreach (var dim in dims) {
									AnimCurve animCurve = new AnimCurve((animPropDict["k"]).Cast<long>().ToArray(),
										(animPropDict[dim]).Cast<float>().ToArray());
									objectList.Add(animCurve);
									connections.Nodes.Add(new FbxNode() {
										Name = "C",
										Properties = new List<object> {"OP", animCurve.Id, acn.Id, "d|" + dim}
									});
									keepAnimCurves.Add(Convert.ToInt64(animCurve.Value));
								}
							}
						}
					}
				}
			}

			// The first BlendShape deformer carries the prefix used in the channel names.
			var defBs = objectList.FirstOrDefault(n =>
				n != null && n.Name == "Deformer" && n.Properties[2].ToString() == "BlendShape");
			// Only the blend shape channels; skin and cluster deformers keep their names.
			var defSubList = objectList
				.Where(n => n != null && n.Name == "Deformer" && n.Properties[2].ToString() == "BlendShapeChannel").ToList();

			string prefixFix;
			// With no input prefix, the prefix is read from the deformer's name after "::", so
			// "Deformer::blendShape1" gives "blendShape1".
			if (string.IsNullOrEmpty(prefixInput)) {
				prefixFix = NameSplitter(
					defBs.Properties[1].ToString());
			}
			else {
				prefixFix = prefixInput;
				defBs.Properties[1] =
					"Deformer::" + prefixFix;
				// Each channel keeps the text after its first '.'. With the prefix "face",
				// "SubDeformer::ctrl_expressions_jawOpen.blendShape1" becomes
				// "SubDeformer::face.blendShape1", and a name with no '.' is kept whole.
				foreach (var dSub in defSubList) {
					//Deformer::ctrl_expressions_jawOpen.blendShape1
					var sub = NameSplitter(dSub.Properties[1].ToString()); // blendShape1
					sub = sub.Substring(sub.IndexOf('.') + 1);
					dSub.Properties[1] = "SubDeformer::" + prefixFix + "." + sub;
				}
			}

			
			
			// Duplicates are dropped. Only channels whose stripped name appears here get curves,
			// and KeyTimes and KeyTimeValues must hold an entry for each such name.
			var bsList = NodeData.BlendShapeList.Distinct().ToList();

			foreach (var nl in defSubList) {
				var defId = Convert.ToInt64(nl.Value);
				//Deformer::ctrl_expressions_jawOpen.blendShape1
				var blendShapeName = NameSplitter(nl.Properties[1].ToString()).Replace(prefixFix + ".", "");
				
				if (!bsList.Contains(blendShapeName)) continue;
				{
					long[] keyTimes = NodeData.KeyTimes[blendShapeName].ToArray();
					float[] keyTimeValues = NodeData.KeyTimeValues[blendShapeName].ToArray();
					// The channel must be a parent in the file's connections, or this lookup
					// throws KeyNotFoundException.
					var definitionChildren = ConnectionDict[defId];
					var acn = objectList.FirstOrDefault(n =>
						n != null && n.Name == "AnimationCurveNode" && definitionChildren.Contains(Convert.ToInt64(n.Value)));
					if (acn != null) {
						var acnId = Convert.ToInt64(acn.Value);
						// A curve node without a curve has no entry in the map.
						var acnChildren = ConnectionDict.TryGetValue(acnId, out var children) ? children : new List<long>();
						var animCurve = objectList.Find(n =>
							n != null && n.Name == "AnimationCurve" && acnChildren.Contains(Convert.ToInt64(n.Value)));
						if (animCurve != null) {
							int acIndex = objectList.FindIndex(i => i.Value == animCurve.Value);
							// UpdateAnimCurve keeps the curve's id, so its existing connections
							// stay valid.
							objectList[acIndex] = UpdateAnimCurve(blendShapeName, animCurve);
							keepAnimCurves.Add(Convert.ToInt64(animCurve.Value));
						}
						else {
							// A curve node with no curve gets a new curve, linked to it as
							// d|DeformPercent.
							var newAnimCurve = new AnimCurve(keyTimes, keyTimeValues);
							objectList.Add(newAnimCurve);
							connections.Nodes.Add(new FbxNode() {
								Name = "C", Properties = new List<object> {"OP", newAnimCurve.Id, acnId, "d|DeformPercent"}
							});
							keepAnimCurves.Add(Convert.ToInt64(newAnimCurve.Value));
						}
					}
					else {
						// With no curve node under the channel, a new one is tied to the channel's
						// DeformPercent property and to the layer, and a curve is hung from it.
						var animCurveNode = new BlendShapeCurveNode();
						objectList.Add(animCurveNode);
						connections.Nodes.Add(new FbxNode() {
							Name = "C",
							Properties = new List<object> {"OP", animCurveNode.Id, defId, "DeformPercent"}
						});
						connections.Nodes.Add(new FbxNode() {
							Name = "C", Properties = new List<object> {"OO", animCurveNode.Id, objects["AnimationLayer"].Value}
						});
						var animationCurve = new AnimCurve(keyTimes, keyTimeValues);
						objectList.Add(animationCurve);
						connections.Nodes.Add(new FbxNode() {
							Name = "C",
							Properties = new List<object> {"OP", animationCurve.Id, animCurveNode.Id, "d|DeformPercent"}
						});
						keepAnimCurves.Add(Convert.ToInt64(animationCurve.Value));
					}
				}
			}
			
			// Takes every AnimationCurve not written in this call, including any the file holds
			// for other properties.
			var animCurveList = objectList.Where(n =>
				n != null && n.Name == "AnimationCurve" && !keepAnimCurves.Contains(Convert.ToInt64(n.Value))).ToList();

			
                // Each stale curve is removed along with every connection that names it as the
                // child, so no link is left pointing at a removed object.
                if (onlyNewCurves) {
	                foreach (var node in animCurveList) {
		                objectList.Remove(node);
		                connections.Nodes.RemoveAll(n => n != null && n.Properties[1].Equals(node.Properties[0]));
	                }
                }
                else {
                    // Otherwise the scene end is stretched to the latest key found among the
                    // unkept curves.
                    long maxKey = 0;
                    foreach (var node in animCurveList) {
                        long[] keyTime = (long[]) node["KeyTime"].Value;
                        if (keyTime.Max() > maxKey) {
                            maxKey = keyTime.Max();
                        }
                    }

                    NodeData.KeyEnd = maxKey > NodeData.KeyEnd ? maxKey : NodeData.KeyEnd;
                }

                objects.Nodes = objectList;

			var definitionCount = definitions["Count"];
			definitionCount.Value = objectList.Count + 1; //Subdeformers

			// Template entries are added only when the file has none for these types, so the curve
			// objects created above are declared.
			if (!definitions.Nodes.Any(n => n != null && n.Value.ToString() == "AnimationCurveNode")) {
				definitions.Nodes.Add(
					new FbxNode() {
						Name = "ObjectType", Value = "AnimationCurveNode", Nodes = new List<FbxNode> {
							new FbxNode() {
								Name = "Count",
								Value = objectList.Count(n => n != null && n.Name == "AnimationCurveNode")
							},
							new FbxNode() {
								Name = "PropertyTemplate", Value = "FbxAnimCurveNode", Nodes = new List<FbxNode> {
									new FbxNode() {
										Name = "Properties70", Nodes = new List<FbxNode> {
											new FbxNode() {
												Name = "P",
												Properties = new List<object> {"d", "Compound", "", ""}
											}
										}
									}
								}
							}
						}
					});
			}

			if (!definitions.Nodes.Any(n => n != null && n.Value.ToString() == "AnimationCurve")) {
				definitions.Nodes.Add(new FbxNode() {
					Name = "ObjectType", Value = "AnimationCurve", Nodes = new List<FbxNode> {
						new FbxNode() {
							Name = "Count", Value = objectList.Count(n => n != null && n.Name == "AnimationCurve")
						}
					}
				});
			}
			// clear undefined object types
			var objectTypes = new List<FbxNode>();
			
			// Rebuilds the list. GlobalSettings, null, empty and non-ObjectType entries are kept
			// as they are. Other types stay only if objects of that name exist, with Count set to
			// how many there are, so an ObjectType "Geometry" with no Geometry objects is dropped.
			foreach (var node in definitions.Nodes){
				if(node != null && node.Name == "ObjectType" && !node.IsEmpty) {
					var type = node.Value.ToString();
					if (type == "GlobalSettings") {
						objectTypes.Add(node);
					}
					else {
						var count = objectList.Count(n => n != null && n.Name == type);
						if (count > 0) {
							node["Count"].Value = count;
							objectTypes.Add(node);
						}
					}
				} else {
					objectTypes.Add(node);
				}
			}
			
			definitions.Nodes = objectTypes;

			// GlobalSettings
			if (document.Nodes.Any(n => n != null && n.Name == "GlobalSettings")) {
				// TimeMode, TimeSpanStart and TimeSpanStop must each be present; the last property
				// of each P entry is set to 6, 0 and NodeData.KeyEnd.
				var globalSettingsList = document["GlobalSettings"]["Properties70"];
				var timeMode = globalSettingsList.Nodes.Find(n => n != null && n.Properties[0].ToString() == "TimeMode");
				timeMode.Properties[timeMode.Properties.Count - 1] = 6;
				var timeSpanStart =
					globalSettingsList.Nodes.Find(n => n != null && n.Properties[0].ToString() == "TimeSpanStart");
				timeSpanStart.Properties[timeSpanStart.Properties.Count - 1] = 0L;
				var timeSpanStop =
					globalSettingsList.Nodes.Find(n => n != null && n.Properties[0].ToString() == "TimeSpanStop");
				timeSpanStop.Properties[timeSpanStop.Properties.Count - 1] = NodeData.KeyEnd;
			}

			// Takes
			if (document.Nodes.Any(n => n != null && n.Name == "Takes")) {
				// Any existing Takes content is replaced by a single take named for takeName, with
				// local and reference times from 0 to KeyEnd.
				var takesList = document.Nodes.FirstOrDefault(n => n != null && n.Name == "Takes");
				takesList.Nodes = new List<FbxNode> {
					new FbxNode() {Name = "Current", Value = takeName},
					new FbxNode() {
						Name = "Take", Value = takeName, Nodes = new List<FbxNode> {
							new FbxNode() {Name = "FileName", Value = takeName + ".tak"},
							new FbxNode() {Name = "LocalTime", Properties = new List<object> {0L, NodeData.KeyEnd}},
							new FbxNode() {Name = "ReferenceTime", Properties = new List<object> {0L, NodeData.KeyEnd}}
						}
					}
				};
			}
			else {
				document.Nodes.Add(new FbxNode() {
					Name = "Takes", Nodes = new List<FbxNode> {
						new FbxNode() {Name = "Current", Value = takeName},
						new FbxNode() {
							Name = "Take", Value = takeName, Nodes = new List<FbxNode> {
								new FbxNode() {Name = "FileName", Value = takeName + ".tak"},
								new FbxNode() {Name = "LocalTime", Properties = new List<object> {0L, NodeData.KeyEnd}},
								new FbxNode() {Name = "ReferenceTime", Properties = new List<object> {0L, NodeData.KeyEnd}}
							}
						}
					}
				});
			}

			// Documents
			if (document.Nodes.Any(n => n != null && n.Name == "Documents")) {
				// Fixed child positions are assumed, and the take name goes into the fifth
				// property of the RootNode entry.
				var documentList = document.Nodes.FirstOrDefault(n => n != null && n.Name == "Documents");
				// Documents >  Document >  *Take Name* > RootNode
				documentList.Nodes[1].Nodes[0].Nodes[1].Properties[4] = takeName;
			}

			return document;
		}

		/// <summary>
		/// Returns the text between the first and second "::", so "Deformer::a::b" gives "a"; a
		/// name with no "::" throws IndexOutOfRangeException.
		/// </summary>
		private static string NameSplitter(string nameData) {
			var nameSplit = nameData.Split(new[] {"::"}, StringSplitOptions.None);
			return nameSplit[1];
		}

		/// <summary>
		/// Rebuilds the curve under the same id with the blend shape's key times and values.
		/// </summary>
		private static FbxNode UpdateAnimCurve(string bs, FbxNode node) {
			long[] animLength = NodeData.KeyTimes[bs].ToArray();
			float[] keyValuesArr = NodeData.KeyTimeValues[bs].ToArray();
			return new AnimCurve((long) node.Value, animLength, keyValuesArr);
		}

		private static FbxNode UpdateRotCurve(string name,string dim, FbxNode node) {
			long[] animLength = (NodeData.ModelRots[name]["k"]).Cast<long>().ToArray();
			float[] keyValuesArr = (NodeData.ModelRots[name][dim]).Cast<float>().ToArray();
			return new AnimCurve((long) node.Value, animLength, keyValuesArr);
		}

		/// <summary>
		/// Each connection adds its child (Properties[1]) and parent (Properties[2]) to the id
		/// list, and records the child under the parent once per pair. For example, C "OO", 5, 9
		/// and C "OP", 5, 9, "X" give 9 → [5].
		/// </summary>
		public static void CreateConnectionList(FbxNode node) {
			var idList = new List<long>();
			var connectionsDict = new Dictionary<long, List<long>>();
			foreach (var n in node.Nodes) {
				if (n != null) {
					idList.Add(Convert.ToInt64(n.Properties[1]));
					idList.Add(Convert.ToInt64(n.Properties[2]));

					// Dictionary<Parent, List<Children>
					var parentId = Convert.ToInt64(n.Properties[2]);
					var childId = Convert.ToInt64(n.Properties[1]);
					if (connectionsDict.ContainsKey(parentId)) {
						var parentList = connectionsDict[parentId];
						if (!parentList.Contains(childId)) {
							parentList.Add(childId);
							connectionsDict[parentId] = parentList;
						}
					}
					else {
						var parentList = new List<long>();
						parentList.Add(childId);
						connectionsDict.Add(parentId, parentList);
					}
				}
			}

			ConnectionDict = connectionsDict;
			// Replacing IdList forgets any ids that CreateGUID issued before this call.
			IdList = idList.Distinct().ToList();
		}

		/// <summary>
		/// Builds a 15-digit id by appending an 8-digit number to a 7-digit one, so 1234567 and
		/// 12345678 give 123456712345678. It retries until the id is not in IdList and then records
		/// it.
		/// </summary>
		public static long CreateGUID() {
			Random rndNum = new Random();
			long part1 = rndNum.Next(1000000, 1999999);
			long part2 = rndNum.Next(10000000, 99999999);
			var newId = Convert.ToInt64(part1 + part2.ToString());
			while (IdList.Contains(newId)) {
				part1 = rndNum.Next(1000000, 1999999);
				part2 = rndNum.Next(10000000, 99999999);
				newId = Convert.ToInt64(part1 + part2.ToString());
			}

			IdList.Add(newId);
			return newId;
		}

		/// <summary>
		/// Empties IdList and the connection map; ConnectionDict must first have been set by
		/// CreateConnectionList.
		/// </summary>
		public static void Reset() {
			IdList.Clear();
			ConnectionDict.Clear();
		}
	}
}
