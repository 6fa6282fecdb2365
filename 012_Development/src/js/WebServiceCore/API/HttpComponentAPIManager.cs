/*
 * Publishes public methods of classes that implement IPHCAPI and carry PHCAPIAttribute as HTTP
 * endpoints named /core/api/<DeclaringType>.<Method>. Each endpoint also serves an HTML
 * documentation page when the query contains "doc". Types are found either by scanning loaded
 * assemblies in the constructor or through AddAPI; __BuildResources records each exposed method in
 * _CollectedPlugsMethod, which feeds the index redirect and the documentation drop-down. On a
 * call, the handler registers a ProgressTraitment with the server's main treatment and checks the
 * attribute's security policy. It then fills each parameter from a type resolver or from the query
 * string, invokes the method by reflection and writes the result as XML or JSON. A finally block
 * disposes the arguments and unregisters the treatment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using LoadResources;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Exceptions;
using logger;
using System.ComponentModel;
using System.Web;
using HttpRequest = EmbeddedHttpServer.Core.HttpRequest;
using HttpResponse = EmbeddedHttpServer.Core.HttpResponse;
using System.Web.Script.Serialization;
using System.Collections.Concurrent;
using IOLicence;
using System.Text;
using WebServiceCore.SecurityPolicy;
using TemplateObjet;
using RepGestionBase;

namespace WebServiceCore.API
{
    /// <summary>
    /// Gère la gestion d'API sous forme de composant logiciel
    /// </summary>
    public class HttpComponentAPIManager
    {

        /// <summary>
        /// Délégué responsable de résoudre les instances des paramètres de
        /// type complexe utilisés par les méthodes API.
        /// </summary>
        /// <remarks>
        /// Ce délégué est appelé avant l'appel de la méthode de l'API
        /// </remarks>
        public delegate object ResolvePlugsArgsCallback(ResolvePlugsArgsArgs args);

        /// <summary>
        /// Context handed to a ResolvePlugsArgsCallback for one parameter of one request. It
        /// carries the response, its server, the request's treatment and the ParameterInfo being
        /// filled. A resolver that returns something needing cleanup calls DisposeAfterUse. The
        /// request handler reads CleanUpCallback right after the resolver returns and invokes it in
        /// its finally block.
        /// </summary>
        public class ResolvePlugsArgsArgs
        {

            /// <summary>
            /// Signature of the cleanup action stored per argument and called by the request
            /// handler once the API method has finished or failed.
            /// </summary>
            public delegate void CleanUpArgHandler();

            public readonly HttpServer HttpServer;
            public readonly HttpResponse HttpResponse;
            public readonly ProgressTraitment Traitment;
            public readonly ParameterInfo ParameterInfo;
            public CleanUpArgHandler CleanUpCallback;

            internal ResolvePlugsArgsArgs(HttpResponse response, ProgressTraitment tt, ParameterInfo parameterInfo)
            {
                this.HttpResponse = response;
                // The server is taken from the response's request, so every resolver sees the
                // server that received this request.
                this.HttpServer = response.Request.HttpServer;
                this.ParameterInfo = parameterInfo;
                this.Traitment = tt;
            }

            /// <summary>
            /// Indique a l'appelé que le paramètre résolu est à disposer
            /// </summary>
            public void DisposeAfterUse(IDisposable disposeObject)
            {
                // Only the Dispose of the last object passed is kept, because each call replaces
                // CleanUpCallback. A resolver needing several cleanups must combine them itself.
                this.CleanUpCallback = disposeObject.Dispose;
            }
        }

        /// <summary>
        /// Subscribers receive the type being exposed and may set InstanceResolved to supply the
        /// object its API methods run on.
        /// </summary>
        public delegate void ResolvePlugsInstanceEventHandler(ResolvePlugsInstanceEventArgs args);
        /// <summary>
        /// Filled once per exposed type while its resources are built, not once per request. The
        /// InstanceResolved value left here becomes the instance shared by every endpoint of that
        /// type. UserSpace is not assigned by the constructor, so it keeps its default of false.
        /// </summary>
        public class ResolvePlugsInstanceEventArgs
        {
            public readonly HttpServer HttpServer;
            public readonly Type AskingType;
            public readonly bool UserSpace;
            public object InstanceResolved;

            internal ResolvePlugsInstanceEventArgs(HttpServer httpServer, Type askingType)
            {
                this.HttpServer = httpServer;
                this.AskingType = askingType;
            }
        }
        /// <summary>
        /// Maps a parameter type to the resolver that supplies it. Lookups use the exact
        /// ParameterType, so a resolver registered for a base class is not used for a parameter
        /// typed as a derived class. Parameters whose type has an entry are hidden from the
        /// generated documentation.
        /// </summary>
        private ConcurrentDictionary<Type, ResolvePlugsArgsCallback> _ResolvePlugsArgsCallbacks = new ConcurrentDictionary<Type, ResolvePlugsArgsCallback>();
        /// <summary>
        /// Every method exposed so far, in registration order. The /core/api/ index redirects to
        /// the first entry, and the documentation drop-down lists all entries. If a type is added
        /// twice, its methods appear twice.
        /// </summary>
        private List<MethodInfo> _CollectedPlugsMethod = new List<MethodInfo>();
        /// <summary>
        /// Log operation named "core-api", used for discovery and registration errors. Per-call
        /// errors go to the request's own log instead.
        /// </summary>
        private readonly ULog APILogs;
        /// <summary>
        /// Parent treatment with which every API call registers its own ProgressTraitment for the
        /// duration of the call.
        /// </summary>
        private readonly ProgressTraitment _ServerMainTraitment;
        public readonly ReplicationDaemon Service;

        /// <param name="serverTraitment">Objet de traitement du serveur pour permettre le référencement des traitements démarrés par les API</param>
        /// <param name="autoDiscoverAPI">Indique si l'on souhaite que les API soient détectées automatiquement au démarrage</param>
        public HttpComponentAPIManager(HttpServer httpServer, ReplicationDaemon daemon, ProgressTraitment serverTraitment, bool autoDiscoverAPI = true)
        {
            this.Service = daemon;
            this.APILogs = httpServer.Logs.CreateLogOperation("core-api");
            this._ServerMainTraitment = serverTraitment;

            // Discovery runs inside the constructor, before any caller can subscribe to
            // ResolvePlugsInstance. Types found here therefore only get the built-in HttpServer
            // instance; any other type is instantiated on its first call.
            if (autoDiscoverAPI)
            {
                this.CollectAPI(httpServer);
            }

            // Construit les ressources de fonctions API
            httpServer.AddResource(new HttpDynamicResource(@"/core/api/", (response) =>
            {
                MethodInfo[] methods = this._CollectedPlugsMethod.ToArray();

                if (methods.Length != 0)
                {
                    response.ResponseCode = HttpResponseCode.Redirect;
                    response.Location = "/core/api/" + methods[0].DeclaringType.Name + "." + methods[0].Name + "?doc";
                }
                else
                {
                    // Nothing has been exposed yet, so the API root answers 404.
                    response.DoHttpError(HttpResponseCode.NotFound);
                }
            }));

            // Stylesheet served from an embedded resource. The documentation pages load it through
            // @import.
            httpServer.AddResource(new HttpResourceFromManifest(@"/core/resources/core-api-doc.css", @"WebServiceCore.API.Resources.core-api-doc.css"));

            // METTRE LES CALLBACK POUR "fonctions API", c'est beaucoup plus commode que de tout definir en décorateur

            this.SetPlugsArgsResolver(typeof(HttpServer), delegate (ResolvePlugsArgsArgs args)
            {
                return args.HttpServer;
            });

            // Permet en cas de besoin de récupérer l'objet HttpServer
            this.SetPlugsArgsResolver(this.GetType(), delegate (ResolvePlugsArgsArgs args)
            {
                return args.HttpServer;
            });

            // Permet en cas de besoin de récupérer l'objet
            // HttpResponse associé à la requête courante
            this.SetPlugsArgsResolver(typeof(HttpResponse), delegate (ResolvePlugsArgsArgs args)
        {
          return args.HttpResponse;
      });

            // API methods declaring a HttpComponentAPIManager parameter receive this manager, for
            // example to call SetPlugsArgsResolver or DrainUserRights.
            this.SetPlugsArgsResolver(typeof(HttpComponentAPIManager), delegate (ResolvePlugsArgsArgs args)
            {
                return this;
            });
        }

        /// <summary>
        /// Resolves the type name with Type.GetType, which needs an assembly-qualified name unless
        /// the type lives in the calling assembly or the core library. An unknown name is logged,
        /// not thrown.
        /// </summary>
        public void AddAPI(HttpServer httpServer, string type)
        {
            try
            {
                Type realType = Type.GetType(type);
                if (realType == null)
                {
                    throw new Exception("Le type n'a pas été trouvé");
                }
                this.AddAPI(httpServer, realType);

            }
            catch (Exception ex)
            {
                APILogs.Log(LogLevel.Error, "Impossible d'ajouter l'API de type {0}", ex, type);
            }
        }

        /// <summary>
        /// Registers a single type on demand. Non-class types are ignored silently. A class without
        /// IPHCAPI is rejected with an error that is logged rather than propagated to the caller.
        /// </summary>
        public void AddAPI(HttpServer httpServer, Type type)
        {
            try
            {
                if (type.IsClass)
                {
                    bool plugsFlagFound = false;
                    foreach (Type interf in type.GetInterfaces())
                    {
                        // GetInterfaces also returns interfaces inherited from base classes, so a
                        // class whose base implements IPHCAPI is accepted.
                        plugsFlagFound |= interf == typeof(IPHCAPI);
                    }

                    // Si le type détecté ne supporte pas l'interface IPHCAPI, on ne
                    // le reconnait pas
                    if (!plugsFlagFound)
                    {
                        throw new LException("Le type {0} n'est pas une API", type.Name);
                    }

                    HttpResource[] resources = this.__BuildResources(httpServer, this._CollectedPlugsMethod, type);

                    if (resources != null)
                    {
                        foreach (HttpResource resource in resources)
                        {
                            httpServer.AddResource(resource);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                APILogs.Log(LogLevel.Error, "Impossible d'ajouter l'API de type {0}", ex, type.Name);
            }
        }

        /// <summary>
        /// Fixe la méthode qui sera appelée pour traduire
        /// en argument de méthode appelée les arguments spécifiés en
        /// url
        /// </summary>
        public ResolvePlugsArgsCallback SetPlugsArgsResolver(Type typeToResolve, ResolvePlugsArgsCallback newCallback)
        {
            // Returns the resolver previously registered for the type, or null when there was
            // none. The update lambda only runs when the key already exists, and only it assigns
            // oldCallback. For example, re-registering typeof(HttpServer) returns the resolver set
            // in the constructor.
            ResolvePlugsArgsCallback oldCallback = null;
            this._ResolvePlugsArgsCallbacks.AddOrUpdate(typeToResolve, newCallback, (Type t, ResolvePlugsArgsCallback o) =>
            {
                oldCallback = o;
                return newCallback;
            });

            return oldCallback;
        }

        /// <summary>
        ///  Découvre et utilise toutes les méthodes annotées avec
        /// le décorateur API comme fonctions exposées aux clients.
        /// </summary>
        private void CollectAPI(HttpServer httpServer)
        {


            // Only assemblies already loaded into the AppDomain at construction time are scanned.
            // Types from assemblies loaded later must be registered through AddAPI.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw when some types of an assembly fail to load. The whole
                    // assembly is then skipped and logged by the outer catch.
                    foreach (Type type in assembly.GetTypes())
                    {
                        // Per-type catch: one failing type is logged and the scan continues with
                        // the next type.
                        try
                        {
                            if (type.IsClass)
                            {
                                bool plugsFlagFound = false;
                                foreach (Type interf in type.GetInterfaces())
                                {
                                    plugsFlagFound |= interf == typeof(IPHCAPI);
                                }

                                // Si le type détecté ne supporte pas l'interface IPHCAPI, on ne
                                // le reconnait pas
                                if (!plugsFlagFound)
                                {
                                    continue;
                                }

                                HttpResource[] resources = this.__BuildResources(httpServer, this._CollectedPlugsMethod, type);

                                if (resources != null)
                                {
                                    foreach (HttpResource resource in resources)
                                    {
                                        httpServer.AddResource(resource);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            APILogs.Log(LogLevel.Error, "Impossible d'ajouter le type {0}", ex, type.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Getting the assembly name can itself throw, so the fallback logs the same
                    // error without the name.
                    try
                    {
                        APILogs.Log(LogLevel.Error, "Impossible de charger un assembly {0}", ex, assembly.GetName().Name);
                    }
                    catch
                    {
                        APILogs.Log(LogLevel.Error, "Impossible de charger un assembly !", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a drop-down of every collected method. Choosing an entry navigates the browser to
        /// that method's "?doc" page.
        /// </summary>
        private void BuildDocIndex(HttpResponse response)
        {


            response.Write("<form name=\"method_choice\" action=\"#\">");
            response.Write("Méthode à consulter : ");

            response.Write("<select name=\"methods\" size=\"1\" onchange=\"window.location='/core/api/' + this.options[this.selectedIndex].value + '?doc'\">");
            foreach (MethodInfo method in this._CollectedPlugsMethod)
            {
                string current = "/core/api/" + method.DeclaringType.Name + "." + method.Name + "?doc";
                response.Write("<option value='");
                response.Write(method.DeclaringType.Name + "." + method.Name);
                response.Write("'");
                // Prefix match on path and query, so "/core/api/Foo.Bar?doc&docType=X" still
                // selects Foo.Bar. "/core/api/Foo.BarBaz?doc" does not, because the "?" follows
                // "Bar" in the prefix.
                if (response.Request.URI.PathAndQuery.StartsWith(current))
                {
                    response.Write(" selected");
                }
                response.Write(">");
                response.Write(method.DeclaringType.Name + "." + method.Name);
                response.Write("</option>");
            }
            response.Write("</select>");

            response.Write("</form>");
        }

        /// <summary>
        /// Writes a readable name for a parameter or return type, with links. Arrays and generic
        /// enumerables are shown as their element type followed by "[]". Nullable&lt;T&gt; is shown
        /// as T marked "(Optionnel)". Types with a string converter link to an external search
        /// page. Enums and types without one link to this API's own type page.
        /// </summary>
        private void BuildDocTypeLink(HttpResponse response, MethodInfo methodInfo, Type type, bool nullable = false)
        {
            if (type.IsArray)
            {
                this.BuildDocTypeLink(response, methodInfo, type.GetElementType(), false);
                response.Write("[]");
            }
            else
            {
                // For Nullable<T> the single generic argument is rendered with nullable set, which
                // appends "(Optionnel)".
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    foreach (Type argType in type.GetGenericArguments())
                    {
                        this.BuildDocTypeLink(response, methodInfo, argType, true);
                    }
                }
                else
                {
                    if (type.GetInterface("IEnumerable") != null)
                    {
                        if (type.IsGenericType)
                        {
                            // The element type comes from the generic arguments of GetEnumerator's
                            // return type. For List<int> that is List<int>.Enumerator, whose
                            // argument Int32 gives "Int32[]". Only the first argument is used.
                            MethodInfo enumeratorMethod = type.GetMethod("GetEnumerator");
                            if (enumeratorMethod != null)
                            {
                                Type[] genericTypes = enumeratorMethod.ReturnType.GetGenericArguments();
                                if (genericTypes != null && genericTypes.Length > 0)
                                {
                                    this.BuildDocTypeLink(response, methodInfo, genericTypes[0], false);
                                    response.Write("[]");
                                }
                                // Returns even when the enumerator type has no generic arguments,
                                // in which case nothing is written for this type.
                                return;
                            }
                        }
                    }
                    TypeConverter converter = TypeDescriptor.GetConverter(type);
                    // Enums have a converter that accepts strings, so they are tested explicitly
                    // to still get the local page listing their values.
                    if (type.IsEnum || converter == null || !converter.CanConvertFrom(typeof(string)))
                    {
                        response.Write("<a href='");
                        // Links to the current method's page with docType set to the type's full
                        // name. BuildDoc resolves that name back to a type.
                        response.Write("/core/api/" + methodInfo.DeclaringType.Name + "." + methodInfo.Name + "?doc&docType=");
                        response.Write(HttpUtility.UrlEncode(type.FullName));
                        response.Write("'>");
                        response.Write(type.Name);
                        if (nullable)
                        {
                            response.Write(" (Optionnel)");
                        }
                        response.Write("</a>");
                    }
                    else
                    {
                        response.Write("<a href='http://social.msdn.microsoft.com/Search/fr-FR?query={0}'>", HttpUtility.UrlEncode(type.FullName));
                        response.Write(type.Name);
                        if (nullable)
                        {
                            response.Write(" (Optionnel)");
                        }
                        response.Write("</a>");
                    }

                }

            }
        }

        /// <summary>
        /// Writes the description and a member table for the type behind a docType link. For an
        /// enum, each named value is listed with its Description. Otherwise, each public field and
        /// each public property with both a getter and a setter is listed with its type and
        /// description.
        /// </summary>
        private void BuildDocComplexType(HttpResponse response, MethodInfo methodInfo, Type complexType)
        {
            response.Write("<p>");
            object[] customAttributes = complexType.GetCustomAttributes(typeof(DescriptionAttribute), true);
            if (customAttributes != null && customAttributes.Length != 0)
            {
                foreach (DescriptionAttribute attr in customAttributes)
                {
                    response.Write(attr.Description);
                }
            }
            else
            {
                response.Write("Non documenté");
            }
            response.Write("</p>");
            if (complexType.IsEnum)
            {
                response.Write("<table class='t-args'>");
                response.Write("<thead>");
                response.Write("<tr>");
                response.Write("<th>"); response.Write("Nom"); response.Write("</th>");
                response.Write("<th>"); response.Write("Description"); response.Write("</th>");
                response.Write("</tr>");
                response.Write("</thead>");
                // Enum.GetValues and Enum.GetName are used so each row shows the constant's name.
                // Its Description attribute is then read from the field of that name.
                foreach (object val in Enum.GetValues(complexType))
                {
                    string name = Enum.GetName(complexType, val);
                    response.Write("<tr>");
                    response.Write("<th class='parameter-name'>");
                    response.Write(name);
                    response.Write("</th>");
                    response.Write("<td class='parameter-txt'>");
                    string desc = "Non documenté";
                    // Any failure while reading the attribute or translating it is swallowed,
                    // leaving "Non documenté" for that value.
                    try
                    {
                        object[] attrs = complexType.GetField(name).GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (attrs.Length != 0)
                        {
                            // The enum value's Description is passed through LoadPack.Translate
                            // before being written.
                            desc = LoadPack.Translate(((DescriptionAttribute)attrs[0]).Description);
                        }
                    }
                    catch { }
                    response.Write(desc);
                    response.Write("</td>");
                    response.Write("</tr>");
                }


                response.Write("</table>");
            }
            else
            {
                response.Write("<table class='t-args'>");
                response.Write("<thead>");
                response.Write("<tr>");
                response.Write("<th>"); response.Write("Nom"); response.Write("</th>");
                response.Write("<th>"); response.Write("Type"); response.Write("</th>");
                response.Write("<th>"); response.Write("Description"); response.Write("</th>");
                response.Write("</tr>");
                response.Write("</thead>");
                // GetMembers also returns methods, constructors and events. Those leave memberType
                // null and are not listed.
                foreach (MemberInfo member in complexType.GetMembers())
                {
                    Type memberType = null;
                    if (member.MemberType == MemberTypes.Property)
                    {
                        PropertyInfo pInfo = member as PropertyInfo;
                        // Read-only and write-only properties are skipped. Only properties that
                        // can be both read and written appear in the table.
                        if (pInfo != null && pInfo.CanRead && pInfo.CanWrite)
                        {
                            memberType = pInfo.PropertyType;
                        }
                    }
                    else
                    {
                        if (member.MemberType == MemberTypes.Field)
                        {
                            FieldInfo fInfo = member as FieldInfo;
                            if (fInfo != null)
                            {
                                memberType = fInfo.FieldType;
                            }

                        }
                    }

                    if (memberType != null)
                    {
                        response.Write("<tr>");
                        response.Write("<td class='parameter-name'>");
                        response.Write(member.Name);
                        response.Write("</td>");
                        response.Write("<td class='parameter-type'>");
                        BuildDocTypeLink(response, methodInfo, memberType, false);
                        response.Write("</td>");
                        response.Write("<td class='parameter-txt'>");
                        object[] customAttributes2 = member.GetCustomAttributes(typeof(DescriptionAttribute), true);
                        if (customAttributes2 != null && customAttributes2.Length != 0)
                        {
                            foreach (DescriptionAttribute attr2 in customAttributes2)
                            {
                                response.Write(attr2.Description);
                            }
                        }
                        else
                        {
                            response.Write("Non documenté");
                        }
                        response.Write("</td>");
                        response.Write("</tr>");
                    }
                }
                response.Write("</table>");

            }

        }

        /// <summary>
        /// Builds the full documentation page for one endpoint. With a docType query it shows only
        /// that type, via BuildDocComplexType, and returns early. Otherwise it shows the type-level
        /// help, the call URL, the signature, parameter and return tables, and the security policy
        /// text. argsInternal marks parameters filled by resolvers, which are hidden from callers.
        /// </summary>
        private void BuildDoc(HttpResponse response, string path, Type typeToDoc, MethodInfo methodToDoc, PHCAPIAttribute attrMethod, ParameterInfo[] argsInfo, bool[] argsInternal)
        {
            response.ContentType = "text/html; charset=utf8";
            response.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\"\r\n \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\r\n");
            response.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"fr\" lang=\"fr\">\r\n");
            response.Write("<head>");
            response.Write("<title>Polaris API - {0}</title>", methodToDoc.DeclaringType.Name + "." + methodToDoc.Name);
            response.Write("<style type='text/css' media='all'>@import url(/core/resources/core-api-doc.css);</style>");
            response.Write("</head>");

            response.Write("<body>");
            response.Write("<div id='bandeau'>");
            response.Write("<h1>{0} WebService API</h1>", LoadPack.ProductName);
            response.Write("<p class='version'>Version {0}</p>", LoadPack.ProductVersion.ToString());
            response.Write("</div>");
            response.Write("<div id='api-index'>");
            this.BuildDocIndex(response);
            response.Write("</div>");
            response.Write("<div id='api-body'>");

            // Type page mode. The name is first tried with Type.GetType, then by full name in each
            // loaded assembly until one knows it.
            if (response.Request.QueryData["docType"] != null)
            {

                Type docType = Type.GetType(response.Request.QueryData["docType"]);
                if (docType == null)
                {
                    // On cherche dans les Assemblys enregistrés
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        docType = assembly.GetType(response.Request.QueryData["docType"], false);
                        if (docType != null)
                        {
                            break;
                        }
                    }
                }
                if (docType == null)
                {
                    response.Write("Type inconnu ?!");
                }
                else
                {
                    response.Write("<div class='args'>");
                    response.Write("<h2>Type {0}</h2>", docType.FullName);
                    BuildDocComplexType(response, methodToDoc, docType);
                    response.Write("</div>");
                }
                // Closes the api-body div and the page in this branch as well, since the method
                // page below is not written.
                response.Write("</div>");
                response.Write("</body>");
                response.Write("</html>");
                return;
            }
            else
            {
                // A non-void result without a string converter is serialized to XML or JSON by the
                // handler. The signature and table then advertise the optional "output" switch.
                bool outputParamNeeded = false;
                if (methodToDoc.ReturnType != typeof(void))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(methodToDoc.ReturnType);
                    if (converter == null || !converter.CanConvertFrom(typeof(string)))
                    {
                        outputParamNeeded = true;
                    }

                }

                // Help text declared on the API class through PHCAPIDocAttribute. It is shown
                // above every method page of that class.
                object[] customDesc = typeToDoc.GetCustomAttributes(typeof(PHCAPIDocAttribute), true);
                if (customDesc != null)
                {
                    foreach (PHCAPIDocAttribute attr in customDesc)
                    {
                        response.Write("<p class='prp'>");
                        response.Write(attr.HelpTxt);
                        response.Write("</p>");

                        if (attr.Remarks != null && attr.Remarks != "")
                        {
                            response.Write("<p class='remarks'><span class='lbl'>Remarques</span>&nbsp;: ");
                            response.Write(attr.Remarks);
                            response.Write("</p>");
                        }
                    }
                }

                response.Write("<h2>Methode {0}.{1}</h2>", methodToDoc.DeclaringType.Name, methodToDoc.Name);
                // Shows the callable URL built from the current request's scheme and host plus the
                // endpoint path.
                response.Write("<p class='appel'><span class='lbl'>Appel Web&nbsp;:</span> <span class='vlr'>{0}{1}</span></p>", response.Request.URI.Scheme + "://" + response.Request.URI.Host, path + methodToDoc.DeclaringType.Name + "." + methodToDoc.Name);
                response.Write("<p class='signature'>");
                response.Write("<span class='return-type'>");
                if (methodToDoc.ReturnType == typeof(void))
                {
                    response.Write("void");
                }
                else
                {
                    this.BuildDocTypeLink(response, methodToDoc, methodToDoc.ReturnType, false);
                }
                response.Write("</span>");
                response.Write(" ");
                response.Write("<span class='method-name'>");
                response.Write(methodToDoc.DeclaringType.Name);
                response.Write(".");
                response.Write(methodToDoc.Name);
                response.Write("</span>");
                response.Write("<span class='parameters'>");
                response.Write("&nbsp;(");
                bool first = true;
                // Resolver-supplied parameters are skipped. The first flag avoids a leading comma
                // before the first visible parameter.
                for (int id = 0; id < argsInternal.Length; id++)
                {
                    if (!argsInternal[id])
                    {
                        ParameterInfo argInfo = argsInfo[id];
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            response.Write(", ");
                        }
                        // A parameter counts as optional when its default is null or has the
                        // parameter's own type. Without a default, DefaultValue is DBNull, so the
                        // parameter is shown as required. For "int count = 5" this writes "[Int32
                        // count = 5]". The handler applies the same test when the query value is
                        // missing.
                        if (argInfo.DefaultValue == null || argInfo.DefaultValue.GetType() == argInfo.ParameterType)
                        {
                            response.Write("<span class='opt'>");
                            response.Write("[");
                            response.Write("<span class='parameter-type'>");
                            this.BuildDocTypeLink(response, methodToDoc, argInfo.ParameterType, false);
                            response.Write("</span> ");
                            response.Write("<span class='parameter-name'>");
                            response.Write(argInfo.Name);
                            response.Write("</span>");
                            response.Write(" = ");
                            if (argInfo.DefaultValue == null)
                            {
                                response.Write("null");
                            }
                            else
                            {
                                response.Write(argInfo.DefaultValue.ToString());
                            }
                            response.Write("]");
                            response.Write("</span>");
                        }
                        else
                        {
                            response.Write("<span class='parameter-type'>");
                            this.BuildDocTypeLink(response, methodToDoc, argInfo.ParameterType, false);
                            response.Write("</span> ");
                            response.Write("<span class='parameter-name'>");
                            response.Write(argInfo.Name);
                            response.Write("</span>");
                        }
                    }
                }
                // Appends the pseudo-parameter "output" to the signature. The handler reads it
                // from the query string and does not pass it to the method.
                if (outputParamNeeded)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        response.Write(", ");
                    }
                    response.Write("<span class='opt'>[<span class='parameter-type'>xml|json</span> <span class='parameter-name'>output</span> = xml ]</span>");
                }
                response.Write(")");
                response.Write("</span>");
                response.Write("</p>");

                // Method-level help from PHCAPIMethodDocAttribute. Its ReturnValue also feeds the
                // return row further down.
                object[] customMethodDesc = methodToDoc.GetCustomAttributes(typeof(PHCAPIMethodDocAttribute), true);
                if (customMethodDesc != null && customMethodDesc.Length != 0)
                {
                    foreach (PHCAPIMethodDocAttribute attr in customMethodDesc)
                    {
                        response.Write("<p class='mrp'>");
                        response.Write(attr.HelpTxt);
                        response.Write("</p>");

                        if (attr.Remarks != null && attr.Remarks != "")
                        {
                            response.Write("<p class='remarks'><span class='lbl'>Remarques</span>&nbsp;: ");
                            response.Write(attr.Remarks);
                            response.Write("</p>");
                        }
                    }
                }
                else
                {
                    response.Write("Non documentée");
                }

                // DOCUMENTATION ARGUMENT
                response.Write("<div class='args'>");
                // True when at least one parameter is visible to callers, meaning not filled by a
                // resolver.
                bool hasProperParameter = false;
                foreach (bool val2 in argsInternal)
                {
                    hasProperParameter |= !val2;
                }
                response.Write("<p><span class='lbl'>Arguments&nbsp;:</span></p>");
                if (hasProperParameter || methodToDoc.ReturnType != typeof(void))
                {
                    response.Write("<table class='t-args'>");
                    response.Write("<tr>");
                    response.Write("<thead>");
                    response.Write("<th>Nom</th><th>Type</th><th>Description</th>");
                    response.Write("</thead>");
                    response.Write("</tr>");
                    for (int id = 0; id < argsInternal.Length; id++)
                    {
                        if (!argsInternal[id])
                        {
                            ParameterInfo argInfo2 = argsInfo[id];
                            // A real parameter named "output" of type ReturnDataCoding gets the
                            // same fixed description as the pseudo-parameter.
                            if (argInfo2.ParameterType == typeof(ReturnDataCoding) && argInfo2.Name == "output")
                            {
                                response.Write("<tr>");
                                response.Write("<th class='parameter-name'>output</th>");
                                response.Write("<td class='parameter-type'>xml|json</td>");
                                response.Write("<td class='parameter-txt'>");
                                response.Write(" <span class='optionel'>(optionnel, par défaut: xml)<br/></span>");
                                response.Write("<span class='param-doc'>Format de la réponse</span>");
                                response.Write("</td>");
                                response.Write("</tr>");

                            }
                            else
                            {
                                response.Write("<tr>");
                                response.Write("<th class='parameter-name'>{0}", argInfo2.Name);
                                response.Write("</th>");
                                response.Write("<td class='parameter-type'>");
                                this.BuildDocTypeLink(response, methodToDoc, argInfo2.ParameterType, false);
                                response.Write("</td>");
                                response.Write("<td class='parameter-txt'>");
                                // A null default is shown as optional with null. A default of the
                                // parameter's own type is shown with its value. A DBNull default,
                                // meaning required, adds no note.
                                if (argInfo2.DefaultValue == null)
                                {
                                    response.Write(" <span class='optionel'>(optionnel, par défaut: null)<br/></span>");
                                }
                                else
                                {
                                    if (argInfo2.DefaultValue.GetType() == argInfo2.ParameterType)
                                    {
                                        response.Write(" <span class='optionel'>(optionnel, par défaut: {0})<br/></span>", argInfo2.DefaultValue.ToString());
                                    }
                                }

                                object[] customArgsDesc = argInfo2.GetCustomAttributes(typeof(PHCAPIParamDocAttribute), true);
                                if (customArgsDesc != null && customArgsDesc.Length != 0)
                                {
                                    foreach (PHCAPIParamDocAttribute param in customArgsDesc)
                                    {
                                        response.Write("<span class='param-doc'>");
                                        response.Write(param.HelpTxt);
                                        response.Write("</span>");
                                    }
                                }
                                else
                                {
                                    response.Write("Non documenté");
                                }
                                response.Write("</td>");
                                response.Write("</tr>");
                            }
                        }
                    }

                    // The output row is repeated here for serialized results, followed by the
                    // return row.
                    if (methodToDoc.ReturnType != typeof(void))
                    {
                        if (outputParamNeeded)
                        {
                            response.Write("<tr>");
                            response.Write("<th class='parameter-name'>output</th>");
                            response.Write("<td class='parameter-type'>xml|json</td>");
                            response.Write("<td class='parameter-txt'>");
                            response.Write(" <span class='optionel'>(optionnel, par défaut: xml)<br/></span>");
                            response.Write("<span class='param-doc'>Format de la réponse</span>");
                            response.Write("</td>");
                            response.Write("</tr>");
                        }

                        response.Write("<tr class='t-return'>");
                        response.Write("<th>Retour</th>");
                        response.Write("<td class='return-type'>");
                        BuildDocTypeLink(response, methodToDoc, methodToDoc.ReturnType, false);
                        response.Write("</td>");
                        response.Write("<td class='return-doc'>");
                        if (customMethodDesc != null && customMethodDesc.Length != 0)
                        {
                            // Each method-doc attribute contributes its ReturnValue, or "Non
                            // documenté" when it has none.
                            foreach (PHCAPIMethodDocAttribute attr2 in customMethodDesc)
                            {
                                if (attr2.ReturnValue != null)
                                {
                                    response.Write(attr2.ReturnValue);
                                    continue;
                                }
                                response.Write("Non documenté");
                            }

                        }
                        else
                        {
                            response.Write("Non documenté");
                        }
                        response.Write("</td>");
                        response.Write("</tr>");
                    }
                    response.Write("</table>");
                }
                else
                {
                    response.Write("<p style='padding-left:1em;'>Cette méthode ne prend ni ne retourne aucun paramètre.</p>");
                }

                // SECURITE ET ACCES
                response.Write("<p><span class='lbl'>Politique de sécurité et règles d'accès à l'API&nbsp;:</span></p>");
                // The security and access rules text is produced by the attribute that registered
                // this endpoint.
                attrMethod.BuildDocumentation(response);


                response.Write("</div>");
                response.Write("</div>");
                response.Write("</body>");
                response.Write("</html>");
            }
        }

        /// <summary>
        /// Evenement donnant la possibilité, avant l'appel d'une fonction décorée à l'aide de l'attribut API*,
        /// d'injecter une implémentation de l'instance sur laquelle sera exécutée la fonction API.
        /// </summary>
        public event ResolvePlugsInstanceEventHandler ResolvePlugsInstance;
        /// <summary>
        /// The built-in rule runs first: an HttpServer type, or a subclass, is mapped to the
        /// current server. Subscribers run afterwards and can overwrite InstanceResolved, so the
        /// last one to assign it wins.
        /// </summary>
        private void OnResolvePlugsInstance(ResolvePlugsInstanceEventArgs args)
        {
            if (args.AskingType == typeof(HttpServer) || args.AskingType.IsSubclassOf(typeof(HttpServer)))
            {
                args.InstanceResolved = args.HttpServer;
            }
            if (this.ResolvePlugsInstance != null)
            {
                this.ResolvePlugsInstance(args);
            }
        }

        /// <summary>
        /// Evenement gérant les droits associés à une demande d'API
        /// </summary>
        public delegate void UserRightsDrainEventHandler(ProgressTraitment traitment, HttpResponse response, ref Rights userRights);

        /// <summary>
        /// Evenement permettant de déterminer les droits d'une demande d'API
        /// </summary>
        /// <remarks>
        /// Ce droit sert à régir l'exécutions des fonction API
        /// </remarks>
        public event UserRightsDrainEventHandler UserRightsDrain;
        /// <summary>
        /// Starts from new Rights(false) and passes it by reference to each subscriber in turn. A
        /// later handler therefore sees, and can replace, what an earlier one set. With no
        /// subscribers, the initial value is returned.
        /// </summary>
        internal Rights DrainUserRights(ProgressTraitment traitment, HttpResponse response)
        {
            Rights rights = new Rights(false);

            if (this.UserRightsDrain != null)
            {
                this.UserRightsDrain(traitment, response, ref rights);
            }
            return rights;
        }

        public String ProgressTraitmentNameSanitizer(HttpRequest httpRequest, String namedTraitment)
        {
            StringBuilder sBuilder = new StringBuilder();
            sBuilder.Append(namedTraitment.Trim());
            sBuilder.Append("@WSC_");
            sBuilder.Append(httpRequest.UserAgent);
            sBuilder.Append("_");
            sBuilder.Append(httpRequest.RemoteEndpoint.Address.ToString());
            if (httpRequest.Session != null)
            {
                sBuilder.Append(httpRequest.Session.ID);
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Creates the HTTP resources for one API type. It resolves the instance once, then, for
        /// each public method carrying PHCAPIAttribute, adds the method to methodsHandled and
        /// precomputes string converters for its parameters. It then builds one HttpDynamicResource
        /// per attribute. All handlers of the type capture the same instance variable, so an
        /// instance created lazily by one call is reused by every endpoint of that type.
        /// </summary>
        private HttpResource[] __BuildResources(HttpServer httpServer, List<MethodInfo> methodsHandled, Type typeToReflect)
        {
            string path = "/core/api/";

            object instance = null;
            ResolvePlugsInstanceEventArgs eArgs = new ResolvePlugsInstanceEventArgs(httpServer, typeToReflect);
            this.OnResolvePlugsInstance(eArgs);
            instance = eArgs.InstanceResolved;

            List<HttpResource> resources = new List<HttpResource>();

            foreach (MethodInfo method in typeToReflect.GetMethods())
            {
                // Only attributes declared directly on the method count, since inherit is false.
                // The path uses the method's DeclaringType name, so a public method inherited from
                // a base class is published under the base class name.
                object[] attr_list = method.GetCustomAttributes(typeof(PHCAPIAttribute), false);
                if (attr_list != null && attr_list.Length != 0)
                {
                    methodsHandled.Add(method);
                    ParameterInfo[] methodArgsInfo = method.GetParameters();
                    // Indexed like the parameters. A null entry means either a string parameter,
                    // passed through unchanged, or a type that cannot be built from a string,
                    // deserialized from XML or JSON at call time.
                    TypeConverter[] methodArgsConverters = new TypeConverter[methodArgsInfo.Length];
                    for (int i = 0; i < methodArgsInfo.Length; i++)
                    {
                        TypeConverter converter = null;
                        if (methodArgsInfo[i].ParameterType != typeof(String))
                        {
                            converter = TypeDescriptor.GetConverter(methodArgsInfo[i].ParameterType);
                            if (!converter.CanConvertFrom(typeof(String)))
                            {
                                converter = null;
                            }
                        }
                        methodArgsConverters[i] = converter;
                    }

                    // One resource per attribute instance. Each attribute supplies its own
                    // security policy, buffering flag and documentation to the closure below.
                    foreach (PHCAPIAttribute attr in attr_list)
                    {
                        HttpDynamicResource resource = new HttpDynamicResource(path + method.DeclaringType.Name + "." + method.Name, delegate (HttpResponse lnk)
                        {
                            using (lnk.Request.Logs.Do("API {0}", method.DeclaringType.Name + "." + method.Name))
                            {
                                // Récupération des informations sur le traitement demandé
                                String namedTraitment = lnk.Request.QueryData["__named"];
                                ProgressTraitment traitment = null;

                                if (namedTraitment != null)
                                {
                                    namedTraitment = this.ProgressTraitmentNameSanitizer(lnk.Request, namedTraitment.Trim());
                                }

                                if (namedTraitment != null && namedTraitment != "")
                                {
                                    traitment = new ProgressTraitment(lnk.Request.Logs, namedTraitment);
                                }
                                else
                                {
                                    traitment = new ProgressTraitment(lnk.Request.Logs);
                                }

                                // Registration fails when a treatment with the same identity is
                                // already running, for example a second concurrent call with the
                                // same "__named" from the same client. The call stops before the
                                // try block, so the finally block never unregisters a treatment
                                // that was not registered.
                                if (!this._ServerMainTraitment.Register(traitment))
                                {
                                    lnk.Request.Logs.Log(LogLevel.Warning, "Erreur à l'exécution de l'API {0} : traitement {1} déjà existant !", lnk.Request.URI.AbsolutePath, traitment.ToString());
                                    lnk.BuildExceptionPage(new Exception(LoadPack.StringFormat("Traitement {0} déjà existant !", traitment.ToString())));
                                    return;
                                }


                                // The result format defaults to XML. Any "output" value other than
                                // exactly "xml" or "json", including "JSON", keeps XML.
                                ReturnDataCoding RdC = ReturnDataCoding.XML;
                                switch (lnk.Request.QueryData["output"])
                                {
                                    case "xml":
                                        RdC = ReturnDataCoding.XML;
                                        break;
                                    case "json":
                                        RdC = ReturnDataCoding.JSON;
                                        break;
                                }

                                // Per-parameter bookkeeping for the finally block.
                                // userSpacedDisposed marks arguments built from the query, which
                                // the handler disposes itself. postDisposeCallbacks holds cleanups
                                // requested by resolvers.
                                bool[] userSpacedDisposed = new bool[methodArgsInfo.Length];
                                ResolvePlugsArgsArgs.CleanUpArgHandler[] postDisposeCallbacks = new ResolvePlugsArgsArgs.CleanUpArgHandler[methodArgsInfo.Length];
                                object[] args = new object[methodArgsInfo.Length];
                                try
                                {
                                    lnk.AddMiscHeader("Access-Control-Allow-Origin: *");

                                    int argIndex = 0;
                                    // Documentation mode returns from inside the try block, so the
                                    // finally block still runs. It has no arguments to dispose and
                                    // unregisters the treatment.
                                    if (lnk.Request.QueryData["doc"] != null)
                                    {
                                        bool[] methodArgsInternal = new bool[methodArgsInfo.Length];
                                        foreach (ParameterInfo info in methodArgsInfo)
                                        {
                                            ResolvePlugsArgsCallback callback = null;
                                            if (this._ResolvePlugsArgsCallbacks.TryGetValue(info.ParameterType, out callback))
                                            {
                                                methodArgsInternal[argIndex] = true;
                                            }
                                            else
                                            {
                                                methodArgsInternal[argIndex] = false;
                                            }
                                            argIndex++;
                                        }
                                        this.BuildDoc(lnk, path, typeToReflect, method, attr, methodArgsInfo, methodArgsInternal);
                                        return;
                                    }

                                    // A failed policy check with no session either redirects plain
                                    // HTTP from a non-local link to SSL, or raises 401 to start
                                    // authentication. With a session, the credentials were already
                                    // given and rejected, so it raises 403. The thrown errors are
                                    // turned into status codes by the catch block below.
                                    if (attr._SecurityPolicy != null && !attr._SecurityPolicy.Check(new PHCAPISecurityEnvironment(traitment, this, lnk)))
                                    {
                                        // Rederige sur SSL si sur du HTTP simple
                                        // Si une session existe cela veut dire que le header WWW-Authenticate a déja été envoyé et que l'authentification
                                        // n'a pas été reconnue. Si une session n'existe pas, on demande à que l'uttilisateur s'authentifie.
                                        if (lnk.Request.Session == null)
                                        {
                                            if (!lnk.Request.IsSSL && lnk.Request.LinkType != LinkType.Local)
                                            {
                                                lnk.DoSSLRedirect();
                                            }
                                            else
                                            {
                                                throw new HttpErrorException(HttpResponseCode.Unauthorized);
                                            }

                                        }
                                        else
                                        {
                                            throw new HttpErrorException(HttpResponseCode.Forbidden);
                                        }
                                        return;
                                    }

                                    foreach (ParameterInfo info in methodArgsInfo)
                                    {
                                        ResolvePlugsArgsCallback callback = null;


                                        // Primitive parameters always come from the query string,
                                        // even if a resolver is registered for their type.
                                        // CleanUpCallback must be set by DisposeAfterUse during
                                        // the resolver call, because it is read immediately after.
                                        if (!info.ParameterType.IsPrimitive && this._ResolvePlugsArgsCallbacks.TryGetValue(info.ParameterType, out callback))
                                        {
                                            ResolvePlugsArgsArgs rpaArgs;
                                            args[argIndex] = callback(rpaArgs = (new ResolvePlugsArgsArgs(lnk, traitment, info)));
                                            userSpacedDisposed[argIndex] = false;
                                            postDisposeCallbacks[argIndex] = rpaArgs.CleanUpCallback;
                                        }
                                        else
                                        {
                                            userSpacedDisposed[argIndex] = true;
                                            // Query values are matched by the parameter's declared
                                            // name, so renaming a parameter changes the public
                                            // API.
                                            string realValue = lnk.Request.QueryData[info.Name];
                                            if (realValue != null)
                                            {
                                                if (info.ParameterType == typeof(String))
                                                {
                                                    args[argIndex] = realValue;
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        TypeConverter converter = methodArgsConverters[argIndex];
                                                        if (converter != null)
                                                        {
                                                            args[argIndex] = converter.ConvertFromString(realValue);
                                                        }
                                                        else
                                                        {
                                                            // Without a string converter, the value is read as
                                                            // XML when it starts with "<?xml" and as JSON
                                                            // otherwise. For example, a class parameter given
                                                            // {"A":1} goes through JavaScriptSerializer.
                                                            if (realValue.StartsWith("<?xml"))
                                                            {
                                                                using (StringReader sr = new StringReader(realValue))
                                                                {
                                                                    args[argIndex] = (new XmlSerializer(info.ParameterType)).Deserialize(sr);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                args[argIndex] = (new JavaScriptSerializer()).Deserialize(realValue, info.ParameterType);
                                                            }
                                                        }

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Any parse failure is rethrown with the raw value,
                                                        // the parameter name and the expected type. The
                                                        // catch block below reports it as a 500 error.
                                                        throw new LException(ex, "{0} n'est pas une valeur correcte pour le paramètre {1}, le type attendu est {2}", realValue, info.Name, info.ParameterType.Name);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A missing value uses the declared default when one
                                                // exists, with the same rule as the documentation
                                                // page. Otherwise the call fails with a
                                                // missing-parameter error.
                                                if (info.DefaultValue == null || info.DefaultValue.GetType() == info.ParameterType)
                                                {
                                                    args[argIndex] = info.DefaultValue;
                                                }
                                                else
                                                {
                                                    throw new LException("paramètre '{0}' manquant", info.Name);
                                                }
                                            }
                                        }
                                        argIndex++;
                                    }

                                    if (instance == null)
                                    {
                                        // Without an instance from ResolvePlugsInstance, the type
                                        // is created on first call from its full name, using its
                                        // public parameterless constructor. The captured variable
                                        // then keeps it for later calls. A static method ignores
                                        // the instance.
                                        instance = typeToReflect.Assembly.CreateInstance(typeToReflect.FullName);
                                    }

                                    if (attr._Buffered)
                                    {
                                        lnk.BufferedResponse();
                                    }


                                    if (method.ReturnType != typeof(void))
                                    {
                                        Object output = null;
                                        output = method.Invoke(instance, args);


                                        if (output != null)
                                        {
                                            // The converter is chosen from the runtime object, not
                                            // the declared return type. For example, an Int32
                                            // result 42 is written as plain "42" with no content
                                            // type set here.
                                            TypeConverter converter = TypeDescriptor.GetConverter(output);
                                            if (converter == null || !converter.CanConvertFrom(typeof(string)))
                                            {
                                                switch (RdC)
                                                {
                                                    case ReturnDataCoding.XML:
                                                        {
                                                            lnk.ContentType = "text/xml; charset=utf8";
                                                            new XmlSerializer(output.GetType()).Serialize(lnk, output);
                                                            break;
                                                        }
                                                    case ReturnDataCoding.JSON:
                                                        {
                                                            lnk.ContentType = "application/json; charset=utf8";
                                                            lnk.Write((new JavaScriptSerializer()).Serialize(output));
                                                            break;
                                                        }

                                                }
                                            }
                                            else
                                            {
                                                lnk.Write(converter.ConvertToString(output));
                                            }
                                        }
                                        else
                                        {
                                            // A null result is written as the JSON literal null in
                                            // JSON mode and as an empty body in XML mode.
                                            if (RdC == ReturnDataCoding.JSON)
                                            {
                                                lnk.ContentType = "application/json; charset=utf8";
                                                lnk.Write("null");
                                            }
                                            else
                                            {
                                                lnk.Write("");
                                            }
                                        }



                                    }
                                    else
                                    {
                                        method.Invoke(instance, args);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Reflection wraps the method's own exception in
                                    // TargetInvocationException. Unwrapping it lets the error body
                                    // and log show the real exception.
                                    if (ex is TargetInvocationException && ex.InnerException != null)
                                    {
                                        ex = ex.InnerException;
                                    }
                                    lnk.DiscardBuffer();
                                    Exception iex = ex;
                                    // The innermost exception decides the status. An
                                    // HttpErrorException or FileNotFoundException still takes
                                    // effect when wrapped, for example inside an LException.
                                    while (iex.InnerException != null)
                                    {
                                        iex = iex.InnerException;
                                    }
                                    HttpErrorException httpErrorException = iex as HttpErrorException;
                                    // HttpErrorException instances flagged as APIError are
                                    // expected outcomes and are not logged. Everything else is
                                    // logged as a warning.
                                    if (httpErrorException == null || (httpErrorException != null && !httpErrorException.APIError))
                                    {
                                        lnk.Request.Logs.Log(LogLevel.Warning, "Erreur à l'exécution de l'API {0}", ex, lnk.Request.URI.AbsolutePath);
                                    }

                                    // The status code can only change while headers are unsent.
                                    // Otherwise the error body below is appended to what has
                                    // already been sent.
                                    if (!lnk.HeaderSent)
                                    {
                                        if (httpErrorException != null)
                                        {
                                            lnk.ResponseCode = httpErrorException.ErrorCode;
                                            if (lnk.ResponseCode == HttpResponseCode.Unauthorized)
                                            {
                                                // A 401 carries a Basic authentication challenge so
                                                // clients prompt for credentials.
                                                lnk.AddMiscHeader(String.Format("WWW-Authenticate: Basic realm=\"{0}\"", "vos identifiants sont requis".Replace("\"", "\\\"")));
                                            }
                                        }
                                        else
                                        {
                                            // FileNotFoundException maps to 404. Any other
                                            // exception that is not an HttpErrorException maps to
                                            // 500.
                                            if (iex is FileNotFoundException)
                                            {
                                                lnk.ResponseCode = HttpResponseCode.NotFound;
                                            }
                                            else
                                            {
                                                lnk.ResponseCode = HttpResponseCode.InternalServerError;
                                            }
                                        }
                                    }

                                    // The error is serialized as a PHCAPIError in the format the
                                    // caller asked for, with the content type set only while
                                    // headers are still unsent.
                                    switch (RdC)
                                    {
                                        case ReturnDataCoding.XML:
                                            {
                                                if (!lnk.HeaderSent)
                                                {
                                                    lnk.ContentType = "text/xml; charset=utf8";
                                                }
                                                new XmlSerializer(typeof(PHCAPIError)).Serialize(lnk, new PHCAPIError(ex));
                                                break;
                                            }
                                        case ReturnDataCoding.JSON:
                                            {
                                                if (!lnk.HeaderSent)
                                                {
                                                    lnk.ContentType = "application/json; charset=utf8";
                                                }
                                                lnk.Write((new JavaScriptSerializer()).Serialize(new PHCAPIError(ex)));
                                                break;
                                            }

                                    }
                                }
                                finally
                                {
                                    // Runs on success, failure and the doc early return. Arguments
                                    // built from the query are disposed if they implement
                                    // IDisposable. Resolver cleanups run, and the treatment is
                                    // unregistered. Arguments left null by an earlier failure are
                                    // simply skipped.
                                    int id = 0;
                                    foreach (object arg in args)
                                    {
                                        if (userSpacedDisposed[id])
                                        {
                                            IDisposable disposableArg = arg as IDisposable;
                                            if (disposableArg != null)
                                            {
                                                disposableArg.Dispose();
                                            }
                                        }

                                        if (postDisposeCallbacks[id] != null)
                                        {
                                            postDisposeCallbacks[id]();
                                        }

                                        id++;
                                    }

                                    // Unregistering lets a later call with the same treatment name
                                    // register again.
                                    this._ServerMainTraitment.Unregister(traitment);
                                }
                            }
                        });
                        resources.Add(resource);
                    }
                }
            }

            // Empty when the type has no method carrying PHCAPIAttribute. Callers then add no
            // resources.
            return resources.ToArray();
        }
    }
}
