using System;
using System.Collections.Generic;
using System.Text;

namespace Lanvaria.Core.Games;

/// <summary>
/// Parseur du format VDF (« Valve Data File ») — le format des fichiers texte de Steam
/// (<c>libraryfolders.vdf</c>, <c>appmanifest_*.acf</c>, <c>loginusers.vdf</c>, <c>config.vdf</c>) comme de
/// toutes les autres plateformes Source.
///
/// <para><b>Grammaire :</b></para>
/// <code>
///   fichier  := ( paire | CONDITION )*
///   paire    := CLÉ CONDITION* ( CHAÎNE | bloc )       -- une directive peut séparer la clé de sa valeur
///   bloc     := « { » ( paire | CONDITION )* « } »
///   CLÉ      := CHAÎNE
///   CHAÎNE   := « "…" » ou mot nu — avec, entre guillemets, les échappements « \\ » « \" » « \n » « \t »,
///               tout autre caractère échappé (= « \ » suivi du caractère) étant conservé tel quel
///
///   CONDITION  := « [ » « $NOM » « ] » ou « [!$NOM] » — directive de plate-forme, ignorée, acceptée en
///                 position de clé ou entre une clé et sa valeur (« "SizeOnDisk" [$X] "0" »).
///   ESPACES    := espaces / tabulations / retours chariot.
///   COMMENTAIRE:= « // » jusqu'à la fin de la ligne.
/// </code>
/// <para>
/// Garde-fou de parcours : coupe franche à <see cref="MaxDepth"/> blocs imbriqués sans planter. Un fichier
/// binaire est refusé net, sans tenter de le parser.
/// </para>
/// </summary>
public static class VdfParser
{
    /// <summary>Imbrication maximale de blocs tolérée avant coupure franche.</summary>
    public const int MaxDepth = 64;

    /// <summary>Taille maximale du texte accepté, en caractères (≈ 20 Mo de texte). Au-delà, on refuse
    /// net.</summary>
    public const int MaxChars = 20 * 1024 * 1024;

    /// <summary>Analyse un texte VDF en arbre.</summary>
    /// <exception cref="VdfFormatException">Texte mal formé, ou binaire → fichier ignoré proprement.</exception>
    public static VdfNode Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Garde taille AVANT tout balayage : un octet nul (≈ binaire) serait sinon cherché dans un texte
        // de taille arbitraire.
        if (text.Length > MaxChars)
            throw new VdfFormatException("Fichier VDF trop gros (plus de 20 Mo)", 1, 1);
        // Un octet nul = fichier binaire (ou endommagé) : on refuse net avant de s'y perdre.
        int nul = text.IndexOf('\0');
        if (nul >= 0)
        {
            int ln = 1, lineStart = 0;
            for (int k = 0; k < nul; k++)
            {
                if (text[k] == '\n')
                {
                    ln++;
                    lineStart = k + 1;
                }
            }
            throw new VdfFormatException("Fichier binaire ou endommagé (octet nul)", ln, nul - lineStart + 1);
        }

        // Scanner is a mutable struct kept in a local, so its position advances only because Next
        // is called on this variable; a copy would keep scanning from the old position.
        var sc = new Scanner(text);
        var root = VdfNode.NewObject();
        var stack = new Stack<VdfNode>();            // blocs actuellement ouverts
        VdfNode current = root;

        while (true)
        {
            Token tok = sc.Next();
            if (tok.Kind == Kind.Eof)
            {
                // End of input with blocks still open means a closing brace is missing; at depth
                // zero the tree is complete.
                if (stack.Count > 0)
                    throw new VdfFormatException("Accolade fermante « } » manquante", tok.Line, tok.Col);
                return root;
            }

            if (tok.Kind == Kind.Cond)
                continue;                            // directive de plate-forme : ignorée

            if (tok.Kind == Kind.Close)
            {
                if (stack.Count == 0)
                    throw new VdfFormatException("Accolade fermante « } » sans accolade ouvrante", tok.Line, tok.Col);
                // The stack holds parents, so popping returns to the block that contained the one
                // just closed.
                current = stack.Pop();
                continue;
            }

            // An opening brace is only legal right after a key.
            if (tok.Kind == Kind.Open)
                throw new VdfFormatException("Accolade ouvrante « { » sans clé", tok.Line, tok.Col);

            // Clé, puis sa valeur, le cas échéant séparée de la clé par une ou plusieurs DIRECTIVES [$X].
            string key = tok.Text!;
            // Directives between key and value are skipped, so "SizeOnDisk" [$X] "0" stores
            // SizeOnDisk = "0".
            Token next = sc.Next();
            while (next.Kind == Kind.Cond)           // la directive peut suivre la directive : on ignore
                next = sc.Next();

            switch (next.Kind)
            {
                case Kind.Str:
                    current.Add(key, VdfNode.NewValue(next.Text!));
                    break;

                case Kind.Open:
                    // stack.Count is the number of blocks already open, so at most 64 nested
                    // blocks are accepted and opening a 65th throws.
                    if (stack.Count + 1 > MaxDepth)
                        throw new VdfFormatException($"Imbrication trop profonde (plus de {MaxDepth} niveaux)",
                                                     next.Line, next.Col);
                    // The child is attached before descending, so an empty block "k" { } still
                    // yields an empty object under k.
                    var child = VdfNode.NewObject();
                    current.Add(key, child);
                    stack.Push(current);
                    current = child;
                    break;

                default:
                    // Only a closing brace or end of input can get here; the error points at the
                    // key, not at what followed it.
                    throw new VdfFormatException($"Clé « {key} » sans valeur", tok.Line, tok.Col);
            }
        }
    }

    private enum Kind
    {
        Str,    // "texte"
        Open,   // {
        Close,  // }
        Cond,   // [$PLATFORM]
        Eof
    }

    private readonly record struct Token(Kind Kind, string? Text, int Line, int Col);

    /// <summary>Découpeur sans retour en arrière, opérant directement sur la chaîne (pas d'allocation par
    /// caractère — les fichiers ACF/VDF peuvent faire plusieurs mégaoctets).</summary>
    private struct Scanner
    {
        private readonly string _t;
        private int _i, _line, _lineStart;

        public Scanner(string text)
        {
            _t = text;
            _i = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;   // BOM UTF-8 décodé éventuel
            _line = 1;
            // _lineStart follows _i, so the first real character is column 1 even after a BOM.
            _lineStart = _i;
        }

        /// <summary>Colonne du caractère courant (1-based), calculée en O(1).</summary>
        private readonly int Col => _i - _lineStart + 1;

        public Token Next()
        {
            // Espaces et commentaires de ligne.
            while (true)
            {
                if (_i >= _t.Length)
                    return new Token(Kind.Eof, null, _line, Col);

                char c = _t[_i];
                if (c == '\n')
                {
                    _i++;
                    _line++;
                    _lineStart = _i;
                    continue;
                }
                if (c == ' ' || c == '\t' || c == '\r')
                {
                    _i++;
                    continue;
                }
                // The comment stops before the newline, which the loop then counts; "//" inside a
                // bare word such as a//b is part of the word, not a comment.
                if (c == '/' && _i + 1 < _t.Length && _t[_i + 1] == '/')
                {
                    while (_i < _t.Length && _t[_i] != '\n')
                        _i++;
                    continue;
                }
                break;
            }

            // Position is taken after whitespace and comments, so each token reports its first
            // character.
            int line = _line, col = Col;
            char ch = _t[_i];

            if (ch == '{') { _i++; return new Token(Kind.Open, null, line, col); }
            if (ch == '}') { _i++; return new Token(Kind.Close, null, line, col); }

            if (ch == '"')
                return Quoted(line, col);

            // Mot nu (jeton non quoté) : on balaie jusqu'au prochain espace ou caractère syntaxique.
            int start = _i;
            while (_i < _t.Length)
            {
                char c = _t[_i];
                // A bare word stops only at whitespace, a quote or a brace; since the first
                // character is none of these, a word always holds at least one character.
                if (c is ' ' or '\t' or '\r' or '\n' or '"' or '{' or '}')
                    break;
                _i++;
            }
            string word = _t[start.._i];
            return IsConditional(word)
                ? new Token(Kind.Cond, null, line, col)
                : new Token(Kind.Str, word, line, col);
        }

        /// <summary>Directive de plate-forme Source : <c>[$NOM]</c>, tout le mot à l'intérieur des
        /// crochets étant une macro (lettres, chiffres, tiret bas, avec le point d'exclamation pour la
        /// négation facultative). Tout autre mot nu — « [12] », « [$] » — reste une chaîne : un mot nu
        /// est une chaîne légale du format, même sans guillemets.</summary>
        private static bool IsConditional(string raw)
        {
            // The shortest directive, "[$X]", has four characters.
            if (raw.Length < 4 || raw[0] != '[' || raw[^1] != ']')
                return false;
            int start = raw[1] == '!' ? 2 : 1;
            // "[$]" and "[!$]" fail here, since nothing lies between '$' and ']'.
            if (raw[start] != '$' || start + 2 > raw.Length - 1)
                return false;                        // il faut au moins un caractère de macro
            for (int k = start + 1; k < raw.Length - 1; k++)
                if (!char.IsAsciiLetterOrDigit(raw[k]) && raw[k] != '_')
                    return false;
            return true;
        }

        /// <summary>Chaîne quotée avec échappements. L'entrée commence sur le « " ». La branche rapide
        /// (sans échappement) extrait directement la portion de la source, sans StringBuilder.</summary>
        private Token Quoted(int line, int col)
        {
            _i++;                                    // guillemet ouvrant
            int start = _i;
            StringBuilder? sb = null;

            while (true)
            {
                if (_i >= _t.Length)
                    throw new VdfFormatException("Chaîne entre guillemets non terminée", line, col);

                char c = _t[_i];
                if (c == '"')
                {
                    // Without an escape the builder was never created and the value is the plain
                    // slice between the quotes.
                    string s = sb?.ToString() ?? _t[start.._i];
                    _i++;                            // guillemet fermant
                    return new Token(Kind.Str, s, line, col);
                }

                // A backslash as the last character of the text is not an escape; it is kept and
                // the next pass reports an unterminated string.
                if (c == '\\' && _i + 1 < _t.Length)
                {
                    // The builder is created at the first escape and seeded with everything read
                    // since the opening quote; from then on every character goes through it.
                    sb ??= new StringBuilder().Append(_t, start, _i - start);
                    char e = _t[_i + 1];
                    switch (e)
                    {
                        case '\\': sb.Append('\\'); break;
                        case '"':  sb.Append('"');  break;
                        case 'n':  sb.Append('\n'); break;
                        case 't':  sb.Append('\t'); break;
                        default:   sb.Append('\\').Append(e); break;   // séquence inconnue : conservée
                    }
                    // A backslash before a newline keeps the newline and still counts the line;
                    // the next line starts after both characters.
                    if (e == '\n') { _line++; _lineStart = _i + 2; }
                    _i += 2;
                    continue;
                }

                // Raw newlines are allowed inside quotes and counted, so later tokens keep correct
                // positions.
                if (c == '\n') { _line++; _lineStart = _i + 1; }
                sb?.Append(c);
                _i++;
            }
        }
    }
}
