/*
 * Adds and removes profiles in a MiningProfileStore while keeping mode names unique and the active
 * slot pointing at a valid profile. Both methods return the index to select next.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.Net; using System.Net.Sockets; using System.Security.Principal; using System.Reflection; using System.Diagnostics; using System.Security.AccessControl; using System.Security.Cryptography; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms; using System.Collections.Generic; using System.IO; using System.Web.Script.Serialization;

public static class PmcProfileCollection {
    public static int Add(MiningProfileStore store,int source) {
        if(store==null||store.Profiles==null||store.Profiles.Count==0)throw new InvalidOperationException("A base mode is required.");
        // An out-of-range source is clamped, so 7 with three profiles copies index 2. The JSON
        // round trip builds a separate copy of the serialized members.
        source=Math.Max(0,Math.Min(source,store.Profiles.Count-1));var serializer=new JavaScriptSerializer();
        MiningProfile copy=serializer.Deserialize<MiningProfile>(serializer.Serialize(store.Profiles[source]));
        int number=store.Profiles.Count+1;string name;
        // Names start at Count+1 and count up until none matches ignoring case. With "Mode 1" and
        // "Mode 3", the first try is "Mode 3", which is taken, so "Mode 4" is used.
        do name="Mode "+number++; while(store.Profiles.Exists(delegate(MiningProfile x){return string.Equals(x.Name,name,StringComparison.OrdinalIgnoreCase);}));
        copy.Name=name;store.Profiles.Add(copy);return store.Profiles.Count-1;
    }
    public static int Remove(MiningProfileStore store,int index) {
        if(store.Profiles.Count<=1)throw new InvalidOperationException("Keep at least one mode.");
        if(index<0||index>=store.Profiles.Count)throw new ArgumentOutOfRangeException("index");
        store.Profiles.RemoveAt(index);
        // ActiveSlot moves down when it points past the removed entry. If the active profile
        // itself is removed, the one before it, or index 0, becomes active. Removing index 1 while
        // slot 3 is active gives 2; removing index 1 while slot 1 is active gives 0.
        if(store.ActiveSlot>index)store.ActiveSlot--;else if(store.ActiveSlot==index)store.ActiveSlot=Math.Max(0,index-1);
        // Returns the same position, or the new last index when the last entry was removed.
        return Math.Min(index,store.Profiles.Count-1);
    }
}
