/*
 * Exposes localized strings from one resource set. Each property or Get method resolves a key
 * through ResourceStrings.Get and asks a lazily created ResourceManager for that key under the
 * culture in resourceCulture. SetCulture changes the culture for every later lookup. A null
 * culture lets the ResourceManager use the current UI culture. The manager is built on first
 * access and reused afterwards.
 */
namespace App {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public sealed class LocalizedResources {
        
        /// <summary>
        /// Created by the first GetResourceManager call and kept for the rest of the process; every
        /// accessor reads through it.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        /// Null until SetCulture is called. It is passed unchanged to every GetString call, so
        /// while it is null the current UI culture decides which strings come back.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// Only code in this assembly can construct it, and every member is static, so an instance
        /// carries no state.
        /// </summary>
        internal LocalizedResources() {
        }

        /// <summary>
        /// Lazy creation without a lock: two threads arriving together may each build a manager and
        /// the last assignment wins. Both use the same base name and assembly, so either serves the
        /// same strings.
        /// </summary>
        public static global::System.Resources.ResourceManager GetResourceManager() {
            if (object.ReferenceEquals(resourceManager, null)) {
                // The base name comes from ResourceStrings; the manager looks for the matching
                // resources in this class's assembly.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(ResourceStrings.Get(-342214866), typeof(LocalizedResources).Assembly);
                resourceManager = temp;
            }
            return resourceManager;
        }
        
        public static global::System.Globalization.CultureInfo GetCulture() {
            return resourceCulture;
        }
        
        /// <summary>
        /// Takes effect on the next lookup. Strings already returned keep the culture they were
        /// read with.
        /// </summary>
        public static void SetCulture(global::System.Globalization.CultureInfo value) {
            resourceCulture = value;
        }

        /// <summary>
        /// Every accessor below follows the same path: resolve the key, then call GetString with
        /// resourceCulture. GetString returns null when neither the culture nor its fallbacks hold
        /// the key. Some accessors are properties and some are methods, but they behave alike.
        /// </summary>
        public static string ResourceText01 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342214887), resourceCulture);
            }
        }

        /// <summary>
        /// Nothing is cached, so a SetCulture call between two calls can change the result.
        /// </summary>
        public static string GetResourceText02() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214790), resourceCulture);
        }

        public static string GetResourceText03() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214818), resourceCulture);
        }
        
        public static string ResourceText04 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342214977), resourceCulture);
            }
        }

        public static string GetResourceText05() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342215004), resourceCulture);
        }

        public static string ResourceText06 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342215031), resourceCulture);
            }
        }

        public static string ResourceText07 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342214927), resourceCulture);
            }
        }

        public static string GetResourceText08() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214960), resourceCulture);
        }

        /// <summary>
        /// The key number only selects the resource name through ResourceStrings; this class never
        /// checks whether the name exists.
        /// </summary>
        public static string ResourceText09 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342215119), resourceCulture);
            }
        }

        public static string ResourceText10 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342215134), resourceCulture);
            }
        }

        public static string GetResourceText11() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342215168), resourceCulture);
        }

        public static string GetResourceText12() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342215064), resourceCulture);
        }

        public static string ResourceText13 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342215082), resourceCulture);
            }
        }

        public static string GetResourceText14() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214211), resourceCulture);
        }

        public static string ResourceText15 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342214235), resourceCulture);
            }
        }

        public static string GetResourceText16() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214271), resourceCulture);
        }

        public static string GetResourceText17() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214158), resourceCulture);
        }

        public static string GetResourceText18() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214170), resourceCulture);
        }

        public static string GetResourceText19() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214197), resourceCulture);
        }

        public static string ResourceText20 {
            get {
                return GetResourceManager().GetString(ResourceStrings.Get(-342214337), resourceCulture);
            }
        }

        public static string GetResourceText21() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214363), resourceCulture);
        }

        public static string GetResourceText22() {
            return GetResourceManager().GetString(ResourceStrings.Get(-342214399), resourceCulture);
        }

        public static string ResourceText23 {
            get {
                // Like the others, this returns whatever the manager finds for its key, with no
                // default text.
                return GetResourceManager().GetString(ResourceStrings.Get(-342214284), resourceCulture);
            }
        }
    }
}
