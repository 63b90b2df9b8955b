// Stand-in replacement of the product's backend: getAiResponseFromPrompt, which proxies a chat model in the product.
// No chat model is served here, so a plain word matcher answers in the OpenAIResponse shape: it picks, from the
// assets listed in the request, those whose names and tags share the most words with the user's text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Firebase.Auth;
using Firebase.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static partial class Backend
    {
        static int chatCount;

        static readonly HashSet<string> StopWords = new HashSet<string>
        {
            "a", "an", "the", "and", "or", "of", "to", "in", "on", "at", "for", "with", "is", "are", "be", "it", "its",
            "this", "that", "my", "his", "her", "their", "they", "he", "she", "i", "you", "we", "as", "by", "from", "then"
        };

        // {promptName: "search" | "quick-create", input: JSON text {messages: [{role, content}]}} → JSON text of an OpenAIResponse.
        static object GetAiResponseFromPrompt(object data, FirebaseUser caller)
        {
            var args = Args(data);
            string prompt = Text(args, "promptName");
            JArray messages;
            try
            {
                messages = JObject.Parse(Text(args, "input"))["messages"] as JArray;
            }
            catch (JsonException)
            {
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: input is not JSON");
            }
            if (messages == null || messages.Count == 0)
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: no messages");

            string content;
            if (prompt == "search")
                content = SearchAnswer(messages);
            else if (prompt == "quick-create")
                content = QuickCreateAnswer(messages);
            else
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: no prompt named " + prompt);

            var choices = new JArray();
            if (content != null)
                choices.Add(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = content },
                    ["finish_reason"] = "stop"
                });
            int promptTokens = messages.Sum(m => Words((string)m["content"]).Count);
            int answerTokens = Words(content).Count;
            return new JObject
            {
                ["id"] = "chatcmpl-standin-" + Interlocked.Increment(ref chatCount),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = "standin-word-match",
                ["choices"] = choices,
                ["usage"] = new JObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = answerTokens, ["total_tokens"] = promptTokens + answerTokens }
            }.ToString(Formatting.None);
        }

        // Lower-case words without stop words, each cut to a rough stem so that "waving", "waves" and "wave" meet.
        static List<string> Words(string text)
        {
            if (string.IsNullOrEmpty(text))
                return new List<string>();
            return Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value)
                .Where(w => !StopWords.Contains(w)).Select(Stem).ToList();
        }

        static string Stem(string word)
        {
            foreach (string suffix in new[] { "ing", "ed", "es", "s" })
                if (word.Length > suffix.Length + 2 && word.EndsWith(suffix, StringComparison.Ordinal))
                {
                    word = word.Substring(0, word.Length - suffix.Length);
                    break;
                }
            return word.Length > 3 && word.EndsWith("e", StringComparison.Ordinal) ? word.Substring(0, word.Length - 1) : word;
        }

        static int Shared(IEnumerable<string> words, HashSet<string> text) => words.Distinct().Count(text.Contains);

        // "search": the system message lists the tags ("system_tags: a,b,c"); the answer is the tags that share words
        // with the user's text, best first, comma-separated; no choice at all when none does.
        static string SearchAnswer(JArray messages)
        {
            string system = messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]).FirstOrDefault() ?? "";
            int colon = system.IndexOf(':');
            var tags = (colon >= 0 ? system.Substring(colon + 1) : system).Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();
            var text = new HashSet<string>(Words(LastUserText(messages)));
            var found = tags.Select((t, i) => (tag: t, score: Shared(Words(t), text), i)).Where(x => x.score > 0)
                .OrderByDescending(x => x.score).ThenBy(x => x.i).Select(x => x.tag).ToList();
            return found.Count == 0 ? null : string.Join(", ", found);
        }

        static string LastUserText(JArray messages) =>
            messages.Where(m => (string)m["role"] == "user").Select(m => (string)m["content"]).LastOrDefault() ?? "";

        sealed class Asset
        {
            public string kind;   // anim, subpose, expression, modifier, look
            public string group;  // the section header (sub poses come one section per body part)
            public string name;
            public int score;
            public int order;
        }

        // "quick-create": the first user message lists the assets in "###" sections of "Name: tag, tag" lines; the next
        // user message is the request. Each reroll ("give an alternative result", after an assistant reply) takes the
        // next-best asset of each kind. The answer uses the lines the caller parses: anim/subpose/expression/modifier/
        // look: "Name", desc: "..."; or "error 7" (outside the prompt's scope) when nothing shares a word.
        static string QuickCreateAnswer(JArray messages)
        {
            var users = messages.Where(m => (string)m["role"] == "user").Select(m => (string)m["content"] ?? "").ToList();
            int catalogIndex = users.FindIndex(u => u.Contains("###"));
            if (catalogIndex < 0 || catalogIndex + 1 >= users.Count)
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: quick-create needs the asset list and a request");
            var text = new HashSet<string>(Words(users[catalogIndex + 1]));
            int alternative = messages.Count(m => (string)m["role"] == "assistant");

            var assets = new List<Asset>();
            foreach (string section in users[catalogIndex].Split(new[] { "###" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int lineEnd = section.IndexOf('\n');
                string header = (lineEnd < 0 ? section : section.Substring(0, lineEnd)).Trim();
                string kind = header.StartsWith("BODY ANIMATIONS") ? "anim" : header.Contains("SUB POSES") ? "subpose"
                    : header.StartsWith("EXPRESSIONS") ? "expression" : header.StartsWith("MODIFIERS") ? "modifier"
                    : header.StartsWith("LOOKS") ? "look" : null;
                if (kind == null || lineEnd < 0)
                    continue;
                foreach (string raw in section.Substring(lineEnd + 1).Split('\n'))
                {
                    string line = raw.Trim();
                    int sep = line.LastIndexOf(": ", StringComparison.Ordinal);
                    string name = (sep < 0 ? line.TrimEnd(':') : line.Substring(0, sep)).Trim();
                    if (name.Length == 0 || name.Contains('"'))
                        continue;
                    var words = Words(name).Concat(Words(sep < 0 ? "" : line.Substring(sep + 2)));
                    assets.Add(new Asset { kind = kind, group = header, name = name, score = Shared(words, text), order = assets.Count });
                }
            }

            Asset Pick(IEnumerable<Asset> candidates)
            {
                var ranked = candidates.Where(a => a.score > 0).OrderByDescending(a => a.score).ThenBy(a => a.order).ToList();
                return ranked.Count == 0 ? null : ranked[alternative % ranked.Count];
            }

            var chosen = new List<Asset>();
            Asset anim = Pick(assets.Where(a => a.kind == "anim"));
            var subposes = assets.Where(a => a.kind == "subpose").GroupBy(a => a.group).Select(Pick).Where(a => a != null).ToList();
            // Body animations and sub poses don't go together: the better-matching of the two is kept.
            if (anim != null && (subposes.Count == 0 || anim.score >= subposes.Max(s => s.score)))
                chosen.Add(anim);
            else
                chosen.AddRange(subposes);
            foreach (string kind in new[] { "expression", "modifier", "look" })
            {
                Asset pick = Pick(assets.Where(a => a.kind == kind));
                if (pick != null) chosen.Add(pick);
            }
            if (!chosen.Any(a => a.kind != "look"))
                return "error 7";

            var lines = chosen.Select(a => a.kind + ": \"" + a.name + "\"").ToList();
            lines.Add("desc: \"" + string.Join(", ", chosen.Select(a => a.name)) + "\"");
            return string.Join("\n", lines);
        }
    }
}
