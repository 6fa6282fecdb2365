/*
 * Turns a textual security expression into a PolicySecurity tree. The public Parse normalises the
 * text, then the private Parse reads it one character at a time from a shared StringReader. It
 * resolves each finished keyword with ResolveKeyWord and folds it in with AggrSecurity; each '('
 * recurses on the same reader until the matching ')'. Operators combine strictly left to right
 * with no precedence, so "a|b&c" yields AND(OR(a,b),c).
 */
using System;
using System.IO;
using System.Text;
using WebServiceCore.SecurityPolicy.Model;

namespace WebServiceCore.SecurityPolicy.Parser
{
    public class Parser
    {
        public Parser()
        {
        }

        /// <summary>
        /// construit un élément de la politique de sécurité
        /// </summary>
        private PolicySecurity ResolveKeyWord(StringBuilder keyword)
        {
            // Prefixes are matched on the lower-cased text, but the value after the first colon
            // keeps its original case, so "DROIT:CNX" gives CSTRights.CNX.
            string kw = keyword.ToString();
            string lkw = kw.ToLower();
            // Clearing here lets the caller reuse the same builder for the next keyword, since
            // Parse never clears it itself.
            keyword.Clear();
            if (lkw == "id")
                return new GrantOnInterfaceDialogue();

            if (lkw == "repservice")
                return new GrantOnRepService();

            if (lkw == "admin")
                return new GrantOnAdmin();

            // Enum.Parse is case-sensitive here and throws for a name that is not a member of the
            // enum, which aborts the whole parse.
            if (lkw.StartsWith("droit:") || lkw.StartsWith("right:"))
                return new GrantOnRight((IOLicence.CSTRights)Enum.Parse(typeof(IOLicence.CSTRights), kw.Substring(kw.IndexOf(':') + 1)));

            if (lkw.StartsWith("licence:") || lkw.StartsWith("option:"))
                return new GrantOnLicenceOption((IOLicence.IOLicenceOptions)Enum.Parse(typeof(IOLicence.IOLicenceOptions), kw.Substring(kw.IndexOf(':') + 1)));

            if (lkw.StartsWith("specifique:"))
                return new GrantOnLicenceSpecific(kw.Substring(kw.IndexOf(':') + 1));

            if (lkw.StartsWith("lien:"))
                return new GrantOnLinkType((EmbeddedHttpServer.LinkType)Enum.Parse(typeof(EmbeddedHttpServer.LinkType), kw.Substring(kw.IndexOf(':') + 1)));



            throw new Exception(string.Format("mot clé {0} non reconnu", kw));
        }

        /// <summary>
        /// agrège une politique de sécurité avec une autre
        /// </summary>
        private PolicySecurity AggrSecurity(PolicySecurity currentSecurity, PolicySecurity newSecurity, int operation)
        {
            // Operation 1 is AND and 2 is OR, and a null side yields the other unchanged. When the
            // current node already has the requested type, the new element is appended to it, so
            // "a&b&c" gives one AND with three components.
            if (newSecurity == null) return currentSecurity;
            if (currentSecurity == null) return newSecurity;

            if(operation == 1)
            {
                var comp = currentSecurity as PolicyAND;
                if (comp != null)
                    comp.Add(newSecurity);
                else
                    return new PolicyAND(currentSecurity, newSecurity);
            }

            if (operation == 2)
            {
                var comp = currentSecurity as PolicyOR;
                if (comp != null)
                    comp.Add(newSecurity);
                else
                    return new PolicyOR(currentSecurity, newSecurity);
            }

            return currentSecurity;
        }

        /// <summary>
        /// Parse un texte pour générer un objet de sécurité
        /// </summary>
        private PolicySecurity Parse(StringReader reader)
        {
            PolicySecurity ret = null;
            // A value of 0 means no operator is pending; it is reset after a parenthesised block
            // so that the next '&' or '|' sets it again.
            int currentOperation = 0;

            StringBuilder sbKeyword = new StringBuilder();
            char[] readerBuffer = new char[1];
            bool fin = false;
            while (!fin && reader.Read(readerBuffer, 0, 1) > 0)
            {
                switch (readerBuffer[0])
                {
                    // Text directly before '(', as in "aor(b)", is rejected. The nested call
                    // consumes the reader up to its ')', and this loop then resumes after it.
                    case '(':
                        if (sbKeyword.Length > 0)
                            throw new Exception("il manque l'opérateur avant le bloc (");

                        ret = AggrSecurity(ret, this.Parse(reader), currentOperation);
                        currentOperation = 0;
                        break;
                    case ')':
                        fin = true;
                        break;
                    case '&':
                    case '|':
                        // For "admin|id", at '|' no operator is pending and ret is null, so ret
                        // becomes GrantOnAdmin and code 2 is stored; "id" is folded in after the
                        // loop.
                        if (ret == null && sbKeyword.Length == 0)
                            throw new Exception("il manque une opérande pour l'opération");

                        if (currentOperation > 0)                        
                            ret = AggrSecurity(ret, ResolveKeyWord(sbKeyword), currentOperation);                        
                        else if(sbKeyword.Length > 0 && ret == null)                          
                            ret = ResolveKeyWord(sbKeyword);                                                                                   
                        else if (sbKeyword.Length > 0)
                            throw new Exception("il manque l'opération");

                        currentOperation = (readerBuffer[0] == '&') ? 1 : 2;
                        break;
                    default:
                        sbKeyword.Append(readerBuffer[0]);
                        break;
                }                
            }

            // A keyword still buffered when the text or the block ends is resolved here, using the
            // same rules as at an operator.
            if (sbKeyword.Length > 0)
            {
                if (currentOperation > 0)
                    ret = AggrSecurity(ret, ResolveKeyWord(sbKeyword), currentOperation);
                else if (sbKeyword.Length > 0 && ret == null)
                    ret = ResolveKeyWord(sbKeyword);
                else
                    throw new Exception("il manque l'opération");
            }

            return ret;

        }

        /// <summary>
        /// retraite et parse la chaine texte uniformément pour avoir une approche séquentielle des mots clés
        /// </summary>
        public PolicySecurity Parse(string txtToParse)
        {
            if (txtToParse == null || txtToParse == "") return null;

            // Only " or ", " OR ", " and " and " AND " with surrounding spaces become operators,
            // and the remaining spaces are then removed, so "a Or b" becomes the unknown keyword
            // "aOrb".
            txtToParse = txtToParse.Replace(" or ", "|").Replace(" OR ", "|").Replace(" and ", "&").Replace(" AND ", "&").Replace(" ", "");
            StringReader reader = new StringReader(txtToParse);
            return Parse(reader);
        }
    }
}
