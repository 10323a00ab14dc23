/*
 * Stores named values in a tree: each Entite maps lowercase keys to scalars, null or further
 * Entite objects, and a key containing '/' is read as a path through nested entities. GetProp,
 * SetProp and Contient lowercase the key, split a path into a queue and pass it to their protected
 * overload, which takes one segment and recurses into the sub-entity for the rest. The typed
 * GetProp<T> converts the raw value and turns conversion failures into an ExceptionsSCOR, which
 * GetProp<T>(cle, defVal) and the path form of Contient swallow. Entities are also handled as COM
 * objects, as LibererEntite's reference releasing shows.
 */
using LibSCOR.Trace_Exception;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace LibSCOR.Tools
{
    // ---------------------------------------------------------------------------------
    public class Entite
    {
        /// <summary>
        /// Backing store for all properties; entries added through SetProp have lowercase keys, but
        /// the Map property hands out this same dictionary, so writes made through it skip the
        /// lowercasing that lookups rely on.
        /// </summary>
        protected Dictionary<string, Object> m_mapProps;

        // -----------------------------------------------------------------
        public Entite()
        {
            m_mapProps = new Dictionary<string, object>();
        }

        // -----------------------------------------------------------------
        public Dictionary<string, Object> Map
        {
            // fonction destinée au sérialiseur
            get { return m_mapProps; }
        }

        // ---------------------------------------------------------------------------------
        public virtual Object GetProp(string cle)
        {
            // Lowercasing here and in SetProp and Contient makes keys case-insensitive: "Nom" and
            // "NOM" reach the same entry.
            cle = cle.ToLower();

            // Recherche si le chemin contient l'accesseur d'entité /
            if (cle.Contains('/'))
            {
                // RemoveEmptyEntries drops empty segments, so "/a//b/" and "a/b" both become the
                // queue [a, b].
                Queue<string> chemin = new Queue<string>(cle.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));                
                return GetProp(chemin);
            }

            // Effectue la recherche directe de la clé dans la map.
            object valeur;
            // A missing key throws ERR_PROP_INTROUVABLE; a key stored with a null value is
            // returned as null.
            if (!m_mapProps.TryGetValue(cle, out valeur))
            {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_PROP_INTROUVABLE, "Propriete " + cle + " inexistante.");
            }

            return valeur;
        }

        // -----------------------------------------------------------------
        protected virtual object GetProp(Queue<string> chemin)
        {
            string cle = chemin.Dequeue();
            // Each segment goes through the plain-key GetProp. For "a/b/c" this reads a, checks it
            // is an Entite, then calls GetProp on that sub-entity with [b, c], until the queue is
            // empty and the last value is returned whatever its type.
            Object valeur = GetProp(cle);
            // Si le chemin est terminé.
            if (chemin.Count == 0)
            {
                return valeur;
            }
            // Sinon passe à la propriété suivante 
            if (!(valeur is Entite))
            {
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_PROP_INTROUVABLE, "Sous-entite " + cle + " inexistante.");
            }

            return ((Entite)valeur).GetProp(chemin);
        }



        // ---------------------------------------------------------------------------------
        public virtual T GetProp<T>(string cle)
        {
            T valeur;
            // The raw lookup sits outside the try, so a missing property surfaces as
            // ERR_PROP_INTROUVABLE rather than being rewrapped as ERR_PROP_INVALIDE.
            Object var = GetProp(cle);

            try
            {
                /// Marshal identifie les objets de type Entite comme des pointeurs vers des pointeurs....
                /// On force la conversion en IUnknown pour récupérer l'adresse
                if (var != null && var is Entite && typeof(T) != typeof(Entite))
                {
                    // Asking for a nested Entite as any other type replaces it with the decimal
                    // text of its IUnknown pointer before the conversions below, so
                    // GetProp<string> gives that address text and GetProp<long> its numeric value.
                    var = Marshal.GetIUnknownForObject(var).ToString();
                }
                // Enums are parsed from the value's text, so a stored name or numeric string both
                // work. Other types are returned directly when the value already has type T,
                // otherwise Convert.ChangeType is tried, e.g. a stored "42" read as int gives 42;
                // null read as Entite or string gives null.
                if (typeof(T).IsEnum)
                    valeur = (T)Enum.Parse(typeof(T), var.ToString());
                else if (Nullable.GetUnderlyingType(typeof(T)) != null) // si l'élément demandé est un Nullable<...>
                {
                    // Convert.ChangeType throws on null for value types, so a null property asked
                    // for as a Nullable ends up as ERR_PROP_INVALIDE rather than null.
                    var = Convert.ChangeType(var, Nullable.GetUnderlyingType(typeof(T)));
                    valeur = (T)var;
                }
                else
                    valeur = var is T ? (T)var : (T)Convert.ChangeType(var, typeof(T));
            }
            catch (Exception e)
            {
                // Conversion failures are reported as ERR_PROP_INVALIDE, with the inner exception text
                // included in the message.
                throw new ExceptionsSCOR(CodeErreurSCOR.ERR_PROP_INVALIDE, "Propriete " + cle + " invalide. " + e);
            }

            return valeur;
        }

        // ---------------------------------------------------------------------------------
        public virtual T GetProp<T>(string cle, T defVal)
        {
            try 
            {
                // Any failure, missing key or bad conversion alike, yields defVal; the
                // ExceptionsSCOR built on the way has still been written to the trace log if
                // tracing is active.
                return this.GetProp<T>(cle);
            }
            catch (Exception)
            {
                return defVal;
            }
        }

        // -----------------------------------------------------------------
        public virtual void SetProp(string cle, Object val)
        {
            cle = cle.ToLower();

            // Recherche si le chemin contient l'accesseur d'entité /
            if (cle.Contains('/'))
            {
                Queue<string> chemin = new Queue<string>(cle.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                SetProp(chemin, val);
                return;
            }

            // The existing entry is removed first because Dictionary.Add throws on a duplicate
            // key; the net effect is an overwrite, null values included.
            if (Contient(cle))
                m_mapProps.Remove(cle);
            m_mapProps.Add(cle, val);
        }

        // -----------------------------------------------------------------
        protected virtual void SetProp(Queue<string> chemin, Object val)
        {
            string cle = chemin.Dequeue();
            if (chemin.Count > 0)
            {
                // Intermediate segments are created on demand: a missing key, or one holding a
                // value that cannot convert to Entite such as a number, gets a fresh empty Entite,
                // so SetProp("a/b/c", 1) on an empty entity builds a and b and stores c = 1 in b.
                Entite e = this.GetProp<Entite>(cle, new Entite());
                // Storing the entity back is what attaches a newly created default; for an
                // existing sub-entity it rewrites the same reference.
                SetProp(cle, e);
                e.SetProp(chemin, val);            
            }
            else
            {
                SetProp(cle, val);            
            }
        }

        // -----------------------------------------------------------------
        // -----------------------------------------------------------------        
        /// <summary>
        /// Retourne la liste des propriétés concaténées par ";"
        /// </summary>
        public string ListeProprietes
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // Lists only this entity's own keys, not nested ones, joined by ';' without a
                // trailing separator, e.g. "nom;age"; an empty entity gives an empty string.
                if (m_mapProps.Count != 0)
                {
                    foreach (string key in m_mapProps.Keys)
                    {
                        sb.AppendFormat("{0};", key);
                    }

                    // Enlever le dernier ;
                    sb.Remove(sb.Length - 1, 1);
                }
                return sb.ToString();
            }
        }

        // -----------------------------------------------------------------
        public virtual Object this[string cle]
        {
            get { return GetProp(cle); }

            set { SetProp(cle, value); }
        }


        // -----------------------------------------------------------------
        public void AjouterTout(Entite ent)
        {
            if (ent != null)
            {
                // Copies only the top-level entries of ent, overwriting same keys; nested Entite
                // values end up shared by reference, and a null ent changes nothing.
                foreach (KeyValuePair<string, object> kvp in ent.m_mapProps)
                {
                    if (Contient(kvp.Key))
                    {
                        m_mapProps.Remove(kvp.Key);
                    }

                    m_mapProps.Add(kvp.Key, kvp.Value);
                }
            }
        }

        // ---------------------------------------------------------------------------------
        public virtual bool Contient(string cle)
        {
            cle = cle.ToLower();

            // Recherche si le chemin contient l'accesseur d'entité /
            if (cle.Contains('/'))
            {
                Queue<string> chemin = new Queue<string>(cle.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                return Contient(chemin);
            }

            return m_mapProps.ContainsKey(cle);
        }

        // ---------------------------------------------------------------------------------
        protected virtual bool Contient(Queue<string> chemin)
        {
            try
            {
                string cle = chemin.Dequeue();
                // A missing segment makes GetProp throw and the catch turns that into false; a
                // value that is not an Entite before the last segment also gives false, so "a/b"
                // is true only when a holds an Entite containing b.
                Object valeur = GetProp(cle);

                // Si le chemin est fini et que la valeur existe 
                if (chemin.Count == 0)
                {
                    return true;
                }
                // Sinon continue la recherche sur la sous entité en passant à la clé suivante 
                Entite ent = valeur as Entite;
                if (ent != null)
                {
                    return ent.Contient(chemin);
                }
            }
            catch (Exception) { }            

            return false;
        }


        // ---------------------------------------------------------------------------------
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Indented dump used in traces: top-level entries start at two tabs with a "# "
            // prefix, each nested level adding one tab; ToStringMinimum uses no indent or prefix.
            Ecrire(this, sb, 2, "# ");
            return sb.ToString();
        }

        public string ToStringMinimum()
        {
            StringBuilder sb = new StringBuilder();
            Ecrire(this, sb, 0, "");
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        public static void LibererEntite(Entite handle, bool recursif = true)
        {
            // With recursif true the tree is released children first, nested calls always using
            // the default true. The loop then calls Marshal.Release on the object's IUnknown until
            // the count reaches zero, including the reference GetIUnknownForObject just added.
            if (handle != null)
            {
                if (recursif)
                {
                    // Libération des sous-objets par récursion (cascading)
                    foreach (Object subType in handle.Map.Values)
                    {
                        if (subType != null && subType is Entite)
                            LibererEntite((Entite)subType);

                    }
                }

                // Libération de l'ancien objet
                IntPtr pIUnk = Marshal.GetIUnknownForObject(handle);

                while (Marshal.Release(pIUnk) > 0) ;
            }
        }

        // -----------------------------------------------------------------
        // -----------------------------------------------------------------
        private void Ecrire(Entite ent, StringBuilder sb, int niveau, string prefixe)
        {
            // Writes "key => null" for null, "key =>" followed by the sub-entity's entries one tab
            // deeper for an Entite, and "key = value" using the value's ToString otherwise.
            foreach (KeyValuePair<string, object> kvp in ent.m_mapProps)
            {
                if (kvp.Value == null)
                {
                    sb.AppendFormat("{0}{1}{2} => null\n", Utils.Indent(niveau), prefixe, kvp.Key);
                }
                else if (kvp.Value is Entite)
                {
                    sb.AppendFormat("{0}{1}{2} =>\n", Utils.Indent(niveau), prefixe, kvp.Key);
                    Ecrire((Entite)kvp.Value, sb, niveau + 1, prefixe);
                }
                else
                {
                    sb.AppendFormat("{0}{1}{2} = {3}\n", Utils.Indent(niveau), prefixe, kvp.Key, kvp.Value);
                }
            }
        }
    }
}
