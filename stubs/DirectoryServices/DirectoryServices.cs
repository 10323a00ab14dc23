// Stand-in for System.DirectoryServices, for builds outside Windows. Mono's own
// System.DirectoryServices hands every attribute value back as a string, so LDAP.cs could not read
// a certificate or a CRL through it. This stand-in holds only the members that LDAP.cs calls and
// does the real search with Mono's Novell.Directory.Ldap: a path "LDAP://host:port/dn", an
// anonymous bind, a subtree search from dn, property names in lower case, values as byte arrays.
using System.Collections.Generic;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        FastBind = 32
    }

    // L'entrée, la recherche et ses résultats ne gardent rien d'ouvert : Dispose n'a rien à libérer
    public class DirectoryEntry : IDisposable
    {
        public string Path { get; set; }

        public AuthenticationTypes AuthenticationType { get; set; }

        public void Dispose()
        {
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry m_entree;

        public DirectorySearcher(DirectoryEntry entree)
        {
            m_entree = entree;
        }

        public void Dispose()
        {
        }

        public SearchResultCollection FindAll()
        {
            // "LDAP://hote:port/dn": le port par défaut est 389
            string chemin = m_entree.Path.Substring(m_entree.Path.IndexOf("://", StringComparison.Ordinal) + 3);
            int finHote = chemin.IndexOf('/');
            string hote = finHote < 0 ? chemin : chemin.Substring(0, finHote);
            string dn = finHote < 0 ? "" : chemin.Substring(finHote + 1);
            int port = 389;
            int deuxPoints = hote.LastIndexOf(':');
            if (deuxPoints >= 0)
            {
                port = int.Parse(hote.Substring(deuxPoints + 1));
                hote = hote.Substring(0, deuxPoints);
            }

            SearchResultCollection resultats = new SearchResultCollection();
            LdapConnection connexion = new LdapConnection();
            try
            {
                // Sans Bind, la connexion reste anonyme
                connexion.Connect(hote, port);
                LdapSearchResults recherche = connexion.Search(dn, LdapConnection.SCOPE_SUB, "(objectClass=*)", null, false);
                while (recherche.hasMore())
                {
                    SearchResult resultat = new SearchResult();
                    foreach (LdapAttribute attribut in recherche.next().getAttributeSet())
                    {
                        List<object> valeurs = new List<object>();
                        foreach (sbyte[] valeur in attribut.ByteValueArray)
                            valeurs.Add((byte[])(Array)valeur);
                        resultat.Properties[attribut.Name.ToLowerInvariant()] = valeurs;
                    }
                    resultats.Add(resultat);
                }
            }
            finally
            {
                if (connexion.Connected)
                    connexion.Disconnect();
            }
            return resultats;
        }
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly ResultPropertyCollection m_proprietes = new ResultPropertyCollection();

        public ResultPropertyCollection Properties
        {
            get { return m_proprietes; }
        }
    }

    public class ResultPropertyCollection : Dictionary<string, List<object>>
    {
        public ICollection<string> PropertyNames
        {
            get { return Keys; }
        }
    }
}
