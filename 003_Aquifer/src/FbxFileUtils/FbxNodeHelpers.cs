/*
 * Builds the fixed node trees of an FBX document as FbxNode subclasses, so each constructor fills
 * in Name, Properties and child Nodes and a caller only supplies the arguments. AnimStack, Model,
 * SubDeformer, AnimCurve and the two curve-node classes each get a fresh id from CreateGUID,
 * stored as their first property and also in Id for the curve classes, which callers then pass to
 * Connection to link objects. Definitions counts the children of an Objects node at the moment it
 * is constructed, so it has to be built after that node is complete. HeaderExtension, DocNode and
 * TakesNode supply the surrounding document sections, and the take name given to AnimStack,
 * DocNode and TakesNode is what ties them to one take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FbxFileUtils
{
    /// <summary>
    /// Has no members and its constructor does nothing; the helpers are the node classes that
    /// follow it in this namespace.
    /// </summary>
    public class FbxNodeHelpers
    {
        public FbxNodeHelpers()
        {
        }
    }


    public class AnimStack : FbxNode
    {
        public AnimStack(string take = "Take 001")
        {
            Name = "AnimationStack";
            // The id comes first, then "AnimStack::" joined to the take name, then an empty
            // string; with the default argument the second property is "AnimStack::Take 001".
            Properties = new List<object> { CreateGUID(), "AnimStack::" + take, "" };
            Nodes = new List<FbxNode>
            {
                new FbxNode
                {
                    // All four KTime values are 0, so as built the stack declares no time span
                    // regardless of the keys in any curve.
                    Name = "Properties70",
                    Nodes = new List<FbxNode>
                    {
                        new FbxNode("P", new List<object> { "LocalStart", "KTime", "Time", "", 0 }, false),
                        new FbxNode("P", new List<object> { "LocalStop", "KTime", "Time", "", 0 }, false),
                        new FbxNode("P", new List<object> { "ReferenceStart", "KTime", "Time", "", 0 }, false),
                        new FbxNode("P", new List<object> { "ReferenceStop", "KTime", "Time", "", 0 }, false),
                    }
                },
            };
        }
    }


    public class Model : FbxNode
    {
        public Model(string modelName, string type)
        {
            Name = "Model";
            // A null type is replaced by an empty string, so the third property is never null; for
            // example Model("Head", null) gives an id, "Model::Head" and "".
            Properties = new List<object> { CreateGUID(), "Model::" + modelName, (object)type ?? "" };
            Nodes = new List<FbxNode>
            {
                new FbxNode("Version", (object)232, false),
                new FbxNode
                {
                    Name = "Properties70",
                    Nodes = new List<FbxNode>
                    {
                        new FbxNode { Name = "P", Properties = new List<object> { "DefaultAttributeIndex", "int", "Integer", "", 0 } }
                    }
                },
            };
        }
    }


    public class SubDeformer : FbxNode
    {
        public SubDeformer(string name)
        {
            Name = "Deformer";
            // The third property marks this deformer as a blend-shape channel, and the caller's
            // name follows "SubDeformer::".
            Properties = new List<object> { CreateGUID(), "SubDeformer::" + name, "BlendShapeChannel" };
            var list = new List<FbxNode>();
            list.Add(new FbxNode("Version", 100, false));
            list.Add(new FbxNode("DeformPercent", 0, false));
            // FullWeights is an int array with a single entry, so the channel lists exactly one
            // weight value.
            list.Add(new FbxNode("FullWeights", new int[] { 100 }, false));
            Nodes = list;
        }
    }


    public class Connection : FbxNode
    {
        public Connection(string type, object id1, object id2)
        {
            Name = "C";
            // The link type and both ids are stored in argument order with no check that either id
            // belongs to an existing node, so swapping id1 and id2 changes which object is linked
            // to which.
            Properties = new List<object> { type, id1, id2 };
        }
    }


    public class Definitions : FbxNode
    {
        /// <summary>
        /// Counts are taken once, here, from objects.Nodes; nodes added to objects after this
        /// constructor runs are not reflected in any Count.
        /// </summary>
        public Definitions(FbxNode objects)
        {
            Name = "Definitions";
            Nodes = new List<FbxNode>
            {
                new FbxNode("Version", 100, false),
                new FbxNode("Count", (object)objects.Nodes.Count, false),
            };

            // One ObjectType child per distinct child name, in order of first appearance: children
            // named Model, Deformer, Model give a top Count of 3, then ObjectType "Model" with
            // Count 2 and ObjectType "Deformer" with Count 1; an empty objects node gives Count 0
            // and no ObjectType children.
            foreach (var n in objects.Nodes.Select(x => x.Name).Distinct().ToList())
            {
                Nodes.Add(new FbxNode
                {
                    Name = "ObjectType",
                    Value = n,
                    Nodes = new List<FbxNode>
                    {
                        new FbxNode("Count", (object)objects.Nodes.Count(x => x.Name == n), false)
                    }
                });
            }
        }
    }

    public class HeaderExtension : FbxNode
    {
        public HeaderExtension(FbxVersion version)
        {
            Name = "FBXHeaderExtension";
            // FbxVersion is cast to its int value, and the timestamp always uses the current
            // clock, so two files written at different times differ in this section.
            Nodes = new List<FbxNode>
            {
                new FbxNode("FBXHeaderVersion", 1003, false),
                new FbxNode("FBXVersion", (int)version, false),
                new CreationTimeStamp(true)
            };
        }
    }

    public class CreationTimeStamp : FbxNode
    {
        public CreationTimeStamp(bool current)
        {
            Name = "CreationTimeStamp";
            if (current)
            {
                // DateTime.Now is read once so every field comes from the same local-time instant;
                // reading it per field could mix values across a second or minute rollover.
                var now = DateTime.Now;
                Nodes = new List<FbxNode>
                {
                    new FbxNode("Version", 1000, false),
                    new FbxNode("Year", now.Year, false),
                    new FbxNode("Month", now.Month, false),
                    new FbxNode("Day", now.Day, false),
                    new FbxNode("Hour", now.Hour, false),
                    new FbxNode("Minute", now.Minute, false),
                    new FbxNode("Second", now.Second, false),
                    new FbxNode("Millisecond", now.Millisecond, false)
                };
            }
            else
            {
                // The fixed stamp, 1970-01-01 10:00:00.000, keeps this section identical from one
                // run to the next.
                Nodes = new List<FbxNode>
                {
                    new FbxNode("Version", 1000, false),
                    new FbxNode("Year", 1970, false),
                    new FbxNode("Month", 1, false),
                    new FbxNode("Day", 1, false),
                    new FbxNode("Hour", 10, false),
                    new FbxNode("Minute", 0, false),
                    new FbxNode("Second", 0, false),
                    new FbxNode("Millisecond", 0, false)
                };
            }
        }
    }


    /// <summary>
    /// Builds a node with the same name, "CreationTimeStamp", and the same children as
    /// CreationTimeStamp for either argument.
    /// </summary>
    public class CreationTime : FbxNode
    {
        public CreationTime(bool current)
        {
            Name = "CreationTimeStamp";
            if (current)
            {
                var now = DateTime.Now;
                Nodes = new List<FbxNode>
                {
                    new FbxNode("Version", 1000, false),
                    new FbxNode("Year", now.Year, false),
                    new FbxNode("Month", now.Month, false),
                    new FbxNode("Day", now.Day, false),
                    new FbxNode("Hour", now.Hour, false),
                    new FbxNode("Minute", now.Minute, false),
                    new FbxNode("Second", now.Second, false),
                    new FbxNode("Millisecond", now.Millisecond, false)
                };
            }
            else
            {
                Nodes = new List<FbxNode>
                {
                    new FbxNode("Version", 1000, false),
                    new FbxNode("Year", 1970, false),
                    new FbxNode("Month", 1, false),
                    new FbxNode("Day", 1, false),
                    new FbxNode("Hour", 10, false),
                    new FbxNode("Minute", 0, false),
                    new FbxNode("Second", 0, false),
                    new FbxNode("Millisecond", 0, false)
                };
            }
        }
    }


    public class AnimCurve : FbxNode
    {
        /// <summary>
        /// Key times and values are written as given, and their lengths are not compared; a null
        /// keys array throws NullReferenceException at keys.Length.
        /// </summary>
        public AnimCurve(long[] keys, float[] keyVal)
        {
            // The ref count array holds the number of keys, so 5 keys give {5}; there is one flags
            // entry and one data entry, and this count says how many keys use them.
            int[] rcArray = new int[] { keys.Length };
            int[] attrFlags = new int[] { 24840 };
            int[] keyAttrDataFloat = new int[] { 0, 0, 218434821, 0 };

            Name = "AnimationCurve";
            // Id is set before Properties so the same generated value appears both in Id and as
            // the first property.
            Id = CreateGUID();
            Properties = new List<object> { Id, "AnimCurve::", "" };
            Nodes = new List<FbxNode>
            {
                new FbxNode
                {
                    // Default is written as a double here, while the constructor that takes an id
                    // writes an int 0, so the two produce different property types.
                    Name = "Default",
                    Properties = new List<object> { 0.0 }
                },
                new FbxNode
                {
                    Name = "KeyVer",
                    Properties = new List<object> { 4009 }
                },
                new FbxNode
                {
                    Name = "KeyTime",
                    Properties = new List<object> { keys }
                },
                new FbxNode
                {
                    Name = "KeyValueFloat",
                    Properties = new List<object> { keyVal }
                },
                new FbxNode
                {
                    Name = "KeyAttrFlags",
                    Properties = new List<object> { attrFlags }
                },
                new FbxNode
                {
                    Name = "KeyAttrDataFloat",
                    Properties = new List<object> { keyAttrDataFloat }
                },
                new FbxNode
                {
                    Name = "KeyAttrRefCount",
                    Properties = new List<object> { rcArray }
                }
            };
        }

        /// <summary>
        /// Same tree as the other constructor, but the id is supplied by the caller, so it can be
        /// known before the curve is made, for example when a Connection was already built with it.
        /// </summary>
        public AnimCurve(long id, long[] keys, float[] keyVal)
        {
            int[] rcArray = new int[] { keys.Length };
            int[] attrFlags = new int[] { 24840 };
            int[] keyAttrDataFloat = new int[] { 0, 0, 218434821, 0 };

            Name = "AnimationCurve";
            Id = id;
            Properties = new List<object> { Id, "AnimCurve::", "" };
            Nodes = new List<FbxNode>
            {
                new FbxNode
                {
                    Name = "Default",
                    Properties = new List<object> { 0 }
                },
                new FbxNode
                {
                    Name = "KeyVer",
                    Properties = new List<object> { 4009 }
                },
                new FbxNode
                {
                    Name = "KeyTime",
                    Properties = new List<object> { keys }
                },
                new FbxNode
                {
                    Name = "KeyValueFloat",
                    Properties = new List<object> { keyVal }
                },
                new FbxNode
                {
                    Name = "KeyAttrFlags",
                    Properties = new List<object> { attrFlags }
                },
                new FbxNode
                {
                    Name = "KeyAttrDataFloat",
                    Properties = new List<object> { keyAttrDataFloat }
                },
                new FbxNode
                {
                    Name = "KeyAttrRefCount",
                    Properties = new List<object> { rcArray }
                }
            };
        }
    }


    /// <summary>
    /// Carries the same flags array that AnimCurve writes inline; changing the value here does not
    /// change the one in AnimCurve.
    /// </summary>
    public class KeyAttrFlags : FbxNode
    {
        public KeyAttrFlags()
        {
            int[] attrFlags = new int[] { 24840 };
            Name = "KeyAttrFlags";
            Properties = new List<object> { attrFlags };
        }
    }

    /// <summary>
    /// Carries the same four-int array that AnimCurve writes inline; the two are kept separately.
    /// </summary>
    public class KeyAttrDataFloat : FbxNode
    {
        public KeyAttrDataFloat()
        {
            int[] keyAttrDataFloat = new int[] { 0, 0, 218434821, 0 };
            Name = "KeyAttrDataFloat";
            Properties = new List<object> { keyAttrDataFloat };
        }
    }


    /// <summary>
    /// Animates a single channel, "d|DeformPercent", starting at 0; its generated id is held both
    /// in Id and as the first property for use in Connection nodes.
    /// </summary>
    public class BlendShapeCurveNode : FbxNode
    {
        public BlendShapeCurveNode()
        {
            Name = "AnimationCurveNode";
            Id = CreateGUID();
            Properties = new List<object>
            {
                Id,
                "AnimCurveNode::DeformPercent",
                ""
            };
            Nodes = new List<FbxNode>
            {
                new FbxNode()
                {
                    Name = "Properties70",
                    Nodes = new List<FbxNode>
                    {
                        new FbxNode()
                        {
                            Name = "P",
                            Properties = new List<object>
                            {
                                "d|DeformPercent",
                                "Number",
                                "",
                                "A",
                                0
                            }
                        }
                    }
                }
            };
        }
    }


    /// <summary>
    /// Named "AnimCurveNode::R", with one channel each for X, Y and Z, all starting at 0, so up to
    /// three curves can be attached to it.
    /// </summary>
    public class AnimCurveNode : FbxNode
    {
        public AnimCurveNode()
        {
            Name = "AnimationCurveNode";
            Id = CreateGUID();
            Properties = new List<object>
            {
                Id,
                "AnimCurveNode::R",
                ""
            };
            Nodes = new List<FbxNode>
            {
                new FbxNode()
                {
                    Name = "Properties70",
                    Nodes = new List<FbxNode>
                    {
                        new FbxNode()
                        {
                            Name = "P",
                            Properties = new List<object>
                            {
                                "d|X",
                                "Number",
                                "",
                                "A",
                                0
                            }
                        },
                        new FbxNode()
                        {
                            Name = "P",
                            Properties = new List<object>
                            {
                                "d|Y",
                                "Number",
                                "",
                                "A",
                                0
                            }
                        },
                        new FbxNode()
                        {
                            Name = "P",
                            Properties = new List<object>
                            {
                                "d|Z",
                                "Number",
                                "",
                                "A",
                                0
                            }
                        }
                    }
                }
            };
        }
    }


    public class TakesNode : FbxNode
    {
        /// <summary>
        /// Its default, "Take001", has no space, while AnimStack and DocNode default to "Take 001".
        /// </summary>
        public TakesNode(string takeName = "Take001")
        {
            Name = "Takes";
            Nodes = new List<FbxNode>
            {
                new FbxNode
                {
                    // Both Current and Take carry the same takeName, and FileName appends ".tak",
                    // so the default gives "Take001.tak".
                    Name = "Current",
                    Value = takeName
                },
                new FbxNode
                {
                    Name = "Take",
                    Value = takeName,
                    Nodes = new List<FbxNode>
                    {
                        new FbxNode{Name="FileName",Value=$"{takeName}.tak"},
                        new FbxNode{
                            Name="LocalTime",
                            Properties=new List<object>{1924423250L,230930790000L}
                        },
                        new FbxNode{
                            Name="ReferenceTime",
                            Properties=new List<object>{1924423250L,230930790000L}
                        }
                    }
                },
            };
        }
    }


    public class DocNode : FbxNode
    {
        public DocNode(string takeName = "Take 001")
        {
            Name = "Documents";
            Nodes = new List<FbxNode>
            {
                new FbxNode { Name = "Count", Value = 1 },
                new FbxNode{
                    Name="Document",
                    Properties=new List<object>{CreateGUID(),"","Scene"},
                    Nodes=new List<FbxNode>{
                        new FbxNode{
                            Name="Properties70",
                            Nodes=new List<FbxNode>{
                                new FbxNode{Name="P",Properties=new List<object>{"SourceObject","object","",""}},
                                new FbxNode{Name="P",Properties=new List<object>{"ActiveAnimStackName","KString","","",takeName}}
                            }
                        },
                        new FbxNode{Name="RootNode",Value=0L}
                    }
                }
            };
        }
    }
}
