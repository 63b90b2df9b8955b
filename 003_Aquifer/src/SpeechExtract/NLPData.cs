/*
 * These are plain data shapes for a conversation JSON document, deserialized with Json.NET
 * starting from conversationData. Member names are lower or snake case so that Json.NET can bind
 * them to the document's keys by name. Sentence, WholeClip and conversationData use public fields
 * and carry [Serializable], so Unity can show them in the Inspector. The remaining classes use
 * auto-properties and nest under IbmNlpUnderstandings. Sentence carries per-word lists and a
 * speaker index, which SpeechExtraction uses to time camera tracks.
 */
using System;
namespace SpeechExtract
{
    /// <summary>
    /// Emotion and Document refer to each other, so the JSON can nest emotion inside document and
    /// document inside emotion to any depth.
    /// </summary>
    public class Emotion
    {
        public double anger { get; set; }
        public double disgust { get; set; }
        public double fear { get; set; }
        public double joy { get; set; }
        public double sadness { get; set; }
        public Document document { get; set; }
    }

    public class Document
    {
        public Emotion emotion { get; set; }
        public String label { get; set; }
        public double score { get; set; }
    }

    public class Sentiment
    {
        public String label { get; set; }
        public double score { get; set; }
        public Document document { get; set; }
    }

    public class Entity
    {
        public double confidence { get; set; }
        public int count { get; set; }
        public Emotion emotion { get; set; }
        public double relevance { get; set; }
        public Sentiment sentiment { get; set; }
        public String text { get; set; }
        public String type { get; set; }
    }

    public class Keyword
    {
        public int count { get; set; }
        public Emotion emotion { get; set; }
        public double relevance { get; set; }
        public Sentiment sentiment { get; set; }
        public String text { get; set; }
    }

    public class Argument
    {
        public System.Collections.Generic.List<Entity> entities { get; set; }
        public System.Collections.Generic.List<int> location { get; set; }
        public String text { get; set; }
    }

    public class Relation
    {
        public System.Collections.Generic.List<Argument> arguments { get; set; }
        public double score { get; set; }
        public String sentence { get; set; }
        public String type { get; set; }
    }

    public class Verb
    {
        public String tense { get; set; }
        public String text { get; set; }
    }

    /// <summary>
    /// Inside the SpeechExtract namespace, the simple name Action resolves to this class rather
    /// than System.Action, even in files that have a using System directive.
    /// </summary>
    public class Action
    {
        public String normalized { get; set; }
        public String text { get; set; }
        public Verb verb { get; set; }
    }

    /// <summary>
    /// Inside this namespace, the simple name Object means this class before System.Object or
    /// UnityEngine.Object brought in by using directives. The object keyword still means
    /// System.Object.
    /// </summary>
    public class Object
    {
        public String text { get; set; }
    }

    public class Subject
    {
        public String text { get; set; }
    }

    public class SemanticRole
    {
        public Action action { get; set; }
        /// <summary>
        /// The @ escapes the C# keyword, so the member is named object and binds to a JSON key of
        /// that name.
        /// </summary>
        public Object @object { get; set; }
        public String sentence { get; set; }
        public Subject subject { get; set; }
    }

    public class Usage
    {
        public int features { get; set; }
        public int text_characters { get; set; }
        public int text_units { get; set; }
    }

    public class IbmNlpUnderstandings
    {
        public Emotion emotion { get; set; }
        public System.Collections.Generic.List<Entity> entities { get; set; }
        public System.Collections.Generic.List<Keyword> keywords { get; set; }
        public String language { get; set; }
        public System.Collections.Generic.List<Relation> relations { get; set; }
        public System.Collections.Generic.List<SemanticRole> semantic_roles { get; set; }
        public Sentiment sentiment { get; set; }
        public Usage usage { get; set; }
        public String debug { get; set; }
    }

    [Serializable]
    public class Sentence
    {
        public  IbmNlpUnderstandings ibm_nlp_understandings;
        public String model;
        public int num_words;
        /// <summary>
        /// SpeechExtraction uses this value directly as an index into its camera array, which has
        /// whole_clip.num_speakers slots. It must therefore lie between 0 and num_speakers - 1.
        /// </summary>
        public int speaker;
        public int syllables;
        public double time_speaking;
        public String transcript;
        public System.Collections.Generic.List<int> word_end_locs;
        /// <summary>
        /// SpeechExtraction reads only the last entry of this list and the first entry of
        /// word_start_times to find where the sentence begins and ends. Both lists must hold at
        /// least one entry.
        /// </summary>
        public System.Collections.Generic.List<double> word_end_times;
        public System.Collections.Generic.List<double> word_intensities;
        public System.Collections.Generic.List<int> word_start_locs;
        public System.Collections.Generic.List<double> word_start_times;
        public System.Collections.Generic.List<String> words;
        public int wpm;
    }

    [Serializable]
    public class WholeClip
    {
        public double audio_clip_duration;
        /// <summary>
        /// This value sets how many camera slots SpeechExtraction allocates, one per speaker.
        /// </summary>
        public int num_speakers;
    }

    [Serializable]
    public class conversationData
    {
        /// <summary>
        /// Each entry becomes one camera track object, created in list order.
        /// </summary>
        public System.Collections.Generic.List<Sentence> sentences;
        public WholeClip whole_clip;
    }
}
