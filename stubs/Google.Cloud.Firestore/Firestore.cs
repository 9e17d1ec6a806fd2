// Stand-in for the Google.Cloud.Firestore package, which the registry does not serve. Only DatabaseManager's licence
// check uses it. It always refuses: no database can be reached and no licence document is ever found.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Google.Cloud.Firestore
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)] public sealed class FirestoreDataAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)] public sealed class FirestorePropertyAttribute : Attribute { }
    /// <summary>
    /// Ignores its argument and returns the default Timestamp, whereas Google's
    /// Timestamp.FromDateTime converts the value and throws ArgumentException unless its Kind is
    /// Utc.
    /// </summary>
    public struct Timestamp { public static Timestamp FromDateTime(DateTime dateTime) => default; }
    public sealed class FirestoreDb
    {
        public static FirestoreDb Create(string projectId = null) => throw new InvalidOperationException("Firestore is not available: no licence document can be read.");
        public CollectionReference Collection(string path) => throw new InvalidOperationException("Firestore is not available: no licence document can be read.");
    }
    public class Query { public Query Limit(int limit) => this; public Task<QuerySnapshot> GetSnapshotAsync() => throw new InvalidOperationException("Firestore is not available: no licence document can be read."); }
    public sealed class CollectionReference : Query { public DocumentReference Document(string path) => throw new InvalidOperationException("Firestore is not available: no licence document can be read."); }
    public sealed class QuerySnapshot { }
    public sealed class WriteResult { }
    public sealed class DocumentReference
    {
        public Task<DocumentSnapshot> GetSnapshotAsync() => throw new InvalidOperationException("Firestore is not available: no licence document can be read.");
        public Task<WriteResult> SetAsync(object documentData) => throw new InvalidOperationException("Firestore is not available: no licence document can be read.");
        public Task<WriteResult> UpdateAsync(IDictionary<string, object> updates) => throw new InvalidOperationException("Firestore is not available: no licence document can be read.");
    }
    public sealed class DocumentSnapshot { public bool Exists => false; public T ConvertTo<T>() => default; }
}
namespace Google.Cloud.Firestore.V1 { public sealed class FirestoreClient { } }
