// Stand-in for Firebase Cloud Functions: each callable runs a handler registered in FunctionsHost by the local backend replacement.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Auth;
using UnityEngine;

namespace Firebase.Functions
{
    public enum FunctionsErrorCode
    {
        None = 0,
        Cancelled = 1,
        Unknown = 2,
        InvalidArgument = 3,
        DeadlineExceeded = 4,
        NotFound = 5,
        AlreadyExists = 6,
        PermissionDenied = 7,
        ResourceExhausted = 8,
        FailedPrecondition = 9,
        Aborted = 10,
        OutOfRange = 11,
        Unimplemented = 12,
        Internal = 13,
        Unavailable = 14,
        DataLoss = 15,
        Unauthenticated = 16
    }

    public class FunctionsException : Exception
    {
        public FunctionsException(FunctionsErrorCode errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public FunctionsException(FunctionsErrorCode errorCode, string message, Exception inner) : base(message, inner) { ErrorCode = errorCode; }

        public FunctionsErrorCode ErrorCode { get; }
    }

    // The one place where the backend replacement plugs in. A handler gets the call's data as it would
    // arrive over the wire (maps as Dictionary<string, object>, arrays as List<object>, numbers as long or
    // double; null for CallAsync()) and the signed-in caller; it returns any JSON-serialisable value, or
    // throws FunctionsException for an error code (any other exception becomes Internal). Handlers outlive
    // StandInEngine.Reset.
    public static class FunctionsHost
    {
        static readonly Dictionary<string, Func<object, FirebaseUser, object>> handlers = new Dictionary<string, Func<object, FirebaseUser, object>>();
        static readonly HashSet<string> open = new HashSet<string>();

        // allowAnonymous: the function answers callers who are not signed in (the caller is then null).
        public static void Register(string name, Func<object, FirebaseUser, object> handler, bool allowAnonymous = false)
        {
            lock (handlers)
            {
                handlers[name] = handler;
                if (allowAnonymous) open.Add(name); else open.Remove(name);
            }
        }

        public static bool Unregister(string name)
        {
            lock (handlers)
                return handlers.Remove(name);
        }

        public static bool IsRegistered(string name)
        {
            lock (handlers)
                return handlers.ContainsKey(name);
        }

        internal static object Call(string name, object data, FirebaseUser caller)
        {
            Func<object, FirebaseUser, object> handler;
            lock (handlers)
                handlers.TryGetValue(name, out handler);
            if (handler == null)
                throw new FunctionsException(FunctionsErrorCode.NotFound, "NOT_FOUND: no function named " + name);
            if (caller == null && !open.Contains(name))
                throw new FunctionsException(FunctionsErrorCode.Unauthenticated, "UNAUTHENTICATED");
            try
            {
                return handler(LocalStore.Plain(data, false), caller);
            }
            catch (FunctionsException)
            {
                throw;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Stand-in function " + name + " failed: " + e);
                throw new FunctionsException(FunctionsErrorCode.Internal, "INTERNAL", e);
            }
        }
    }

    public sealed class FirebaseFunctions
    {
        static readonly Dictionary<string, FirebaseFunctions> instances = new Dictionary<string, FirebaseFunctions>();

        FirebaseFunctions(FirebaseApp app) { App = app; }

        public FirebaseApp App { get; }

        public static FirebaseFunctions GetInstance(FirebaseApp app)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(app.Name, out FirebaseFunctions functions))
                    instances[app.Name] = functions = new FirebaseFunctions(app);
                return functions;
            }
        }

        public HttpsCallableReference GetHttpsCallable(string name) => new HttpsCallableReference(this, name);
    }

    public sealed class HttpsCallableReference
    {
        readonly FirebaseFunctions functions;
        readonly string name;

        internal HttpsCallableReference(FirebaseFunctions functions, string name)
        {
            this.functions = functions;
            this.name = name;
        }

        public Task<HttpsCallableResult> CallAsync() => CallAsync(null);

        // A round trip, as over the network: the caller is taken now, the handler runs on the main thread at the start
        // of the next frame, and the task completes (or faults) there, never before CallAsync returns. StandInEngine.Reset
        // drops a call not yet answered. (A caller blocking the main thread on the task before then would wait forever.)
        public Task<HttpsCallableResult> CallAsync(object data)
        {
            var caller = FirebaseAuth.GetAuth(functions.App).CurrentUser;
            var answer = new TaskCompletionSource<HttpsCallableResult>();
            StandInEngine.Post(() =>
            {
                try
                {
                    object result = FunctionsHost.Call(name, data, caller);
                    answer.SetResult(new HttpsCallableResult(LocalStore.Plain(result, true)));
                }
                catch (FunctionsException e)
                {
                    answer.SetException(e);
                }
            });
            return answer.Task;
        }
    }

    public sealed class HttpsCallableResult
    {
        internal HttpsCallableResult(object data) { Data = data; }

        // As the SDK gives it: maps as Dictionary<object, object>, arrays as List<object>, numbers long or double.
        public object Data { get; }
    }
}
