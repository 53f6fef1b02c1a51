/*
 * Decides whether a single word counts as a known first name by looking it up in a fixed,
 * case-insensitive set of German, Italian, English, French and Spanish first names. The check
 * tidies the word first by trimming whitespace and a trailing comma. It also accepts hyphenated
 * double names, either when the whole form is listed or when every hyphen-separated part is
 * listed. The caller is expected to pass one word at a time, and a null argument throws on the
 * first Trim call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrataZa.Core.Import;

/// <summary>Häufige Vornamen (deutsch/italienisch/englisch) – zur Firma↔Person-Zerlegung beim Import.</summary>
public static class Vornamen
{
    /// <summary>Wahr, wenn das Wort (auch Doppelname mit „-“) ein bekannter Vorname ist.</summary>
    public static bool IstVorname(string wort)
    {
        // Outer whitespace is removed before the comma, so " Peter, " becomes "Peter". With "Peter
        // ," the comma is stripped but the space before it remains, so the later lookup fails.
        var einzeln = wort.Trim().TrimEnd(',');
        // Empty strings and single characters are rejected before any lookup. Two-letter entries
        // such as "Jo" still pass this test.
        if (einzeln.Length < 2) return false;
        // The whole word is tried first, so listed double names like "Hans-Peter" or "Karl-Heinz"
        // match here directly. Thanks to the set's comparer, "ANNA" matches as well.
        if (Liste.Contains(einzeln)) return true;
        // Empty pieces are dropped, so "Anna-" yields just ["Anna"] and "Anna--Lena" yields
        // ["Anna", "Lena"]. Parts are not trimmed, so "Anna - Lena" gives "Anna " and " Lena",
        // which never match.
        var teile = einzeln.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // At least two parts are required, so a dangling hyphen as in "Anna-" returns false even
        // though Anna is known. Otherwise every part must be listed: "Anna-Lena" is true,
        // "Anna-Müller" is false, and "Hans-Peter-Paul" is true because Hans, Peter and Paul are
        // all present.
        return teile.Length > 1 && teile.All(Liste.Contains);
    }

    /// <summary>
    /// The OrdinalIgnoreCase comparer ignores letter case but not accents, which is why accented
    /// and plain spellings such as "André"/"Andre" and "René"/"Rene" both need their own entries.
    /// The collection initializer calls HashSet.Add, which returns false for a repeat instead of
    /// throwing, so the second "Marco" is simply ignored. Any new first name only has to be
    /// appended here, and hyphenated forms built from listed parts need no entry of their own.
    /// </summary>
    static readonly HashSet<string> Liste = new(StringComparer.OrdinalIgnoreCase)
    {
        // weiblich (deutsch + italienisch)
        "Adelheid", "Agnes", "Alexandra", "Aletta", "Alice", "Alina", "Alessia", "Amelie", "Ana", "Andrea", "Angela", "Angelika",
        "Anika", "Anita", "Anja", "Anke", "Anna", "Anne", "Annegret", "Annemarie", "Anneliese", "Annette", "Annika", "Antje",
        "Antonia", "Astrid", "Barbara", "Beate", "Bettina", "Bianca", "Birgit", "Birte", "Brigitte", "Britta", "Bärbel",
        "Carina", "Carla", "Carmen", "Carola", "Carolin", "Caroline", "Cathrin", "Charlotte", "Christa", "Christiane", "Christina",
        "Christine", "Claudia", "Conny", "Cora", "Corinna", "Cornelia", "Dagmar", "Dana", "Daniela", "Denise", "Diana", "Dora",
        "Doris", "Dorothea", "Dorothee", "Edith", "Elena", "Elfriede", "Elisa", "Elisabeth", "Elke", "Ella", "Ellen", "Elsa",
        "Emilia", "Emma", "Erika", "Esther", "Eva", "Evelyn", "Fabienne", "Felicitas", "Franziska", "Friederike", "Gabi",
        "Gabriele", "Gerda", "Gertrud", "Gisela", "Greta", "Gudrun", "Hanna", "Hannah", "Hannelore", "Heidi", "Heike", "Helen",
        "Helena", "Helene", "Helga", "Hella", "Henrike", "Hildegard", "Ilka", "Ilona", "Ilse", "Ina", "Ines", "Inga", "Inge",
        "Ingeborg", "Ingrid", "Irene", "Iris", "Isabel", "Isabell", "Isabella", "Ivonne", "Jacqueline", "Jana", "Janina", "Jasmin",
        "Jeannette", "Jennifer", "Jessica", "Johanna", "Josephine", "Judith", "Julia", "Juliane", "Jutta", "Karin", "Karina",
        "Karla", "Katarina", "Katharina", "Kathleen", "Kathrin", "Katja", "Katrin", "Kerstin", "Kim", "Kirsten", "Klara",
        "Kristina", "Laura", "Lea", "Lena", "Leonie", "Lia", "Lidia", "Lina", "Linda", "Lisa", "Lotte", "Luisa", "Luise", "Lydia",
        "Madeleine", "Maike", "Mandy", "Manuela", "Mara", "Mareike", "Margarete", "Margit", "Margot", "Maria", "Marianne", "Marie",
        "Marina", "Marion", "Marlene", "Marlies", "Martina", "Maren", "Meike", "Melanie", "Melissa", "Merle", "Mia", "Michaela",
        "Miriam", "Mirjam", "Monika", "Nadine", "Nadja", "Natalie", "Natascha", "Nathalie", "Nicole", "Nina", "Nora", "Olga",
        "Patricia", "Patrizia", "Paula", "Petra", "Pia", "Ramona", "Rebecca", "Regina", "Renate", "Ricarda", "Rita", "Romy",
        "Rosa", "Rosemarie", "Ruth", "Sabine", "Sabrina", "Sandra", "Sara", "Sarah", "Saskia", "Saskja", "Selina", "Silke",
        "Silvia", "Simone", "Sina", "Sonja", "Sophia", "Sophie", "Stefanie", "Steffi", "Stephanie", "Susann", "Susanna", "Susanne",
        "Svenja", "Swantje", "Sylvia", "Tamara", "Tanja", "Tatjana", "Theresa", "Therese", "Tina", "Ulla", "Ulrike", "Ursula",
        "Ute", "Valentina", "Valerie", "Vanessa", "Vera", "Verena", "Veronika", "Viktoria", "Waltraud", "Wiebke", "Yasmin", "Yvonne",
        "Zoe", "Anick", "Bernadett", "Bernadette", "Cansu", "Fine", "Birtgit",
        // maennlich
        "Achim", "Adam", "Adrian", "Albert", "Alexander", "Alfred", "Andreas", "André", "Andre", "Anton", "Armin", "Arne", "Arno",
        "Arnold", "Axel", "Benedikt", "Benjamin", "Bernd", "Bernhard", "Björn", "Bodo", "Boris", "Bruno", "Burkhard", "Carl", "Carsten",
        "Christian", "Christof", "Christoph", "Christopher", "Claus", "Clemens", "Constantin", "Daniel", "David", "Denis", "Dennis",
        "Detlef", "Dieter", "Dietmar", "Dirk", "Dominik", "Eberhard", "Eckhard", "Edgar", "Eduard", "Egon", "Elias", "Emil", "Erich",
        "Erik", "Ernst", "Erwin", "Fabian", "Felix", "Florian", "Frank", "Franz", "Frederik", "Friedrich", "Fritz", "Georg", "Gerald",
        "Gerd", "Gerhard", "Gernot", "Gregor", "Guido", "Gunter", "Günter", "Günther", "Gustav", "Hagen", "Hannes", "Hans", "Harald",
        "Hartmut", "Heiko", "Heinrich", "Heinz", "Helge", "Helmut", "Hendrik", "Henning", "Henrik", "Herbert", "Hermann", "Holger",
        "Horst", "Hubert", "Hugo", "Ingo", "Jakob", "Jan", "Jannik", "Jens", "Joachim", "Jochen", "Johann", "Johannes", "Jonas",
        "Jonathan", "Jörg", "Jörn", "Josef", "Joseph", "Julian", "Julius", "Jürgen", "Kai", "Karl", "Karsten", "Kaspar", "Klaus",
        "Konrad", "Konstantin", "Kurt", "Lars", "Leo", "Leon", "Leonhard", "Lothar", "Lucas", "Ludwig", "Lukas", "Lutz", "Malte",
        "Manfred", "Manuel", "Marc", "Marcel", "Marco", "Marcus", "Mario", "Marius", "Mark", "Markus", "Martin", "Mathias", "Matthias",
        "Max", "Maximilian", "Michael", "Mirko", "Moritz", "Nico", "Niklas", "Nikolaus", "Nils", "Norbert", "Olaf", "Oliver", "Orson",
        "Oskar", "Otto", "Pascal", "Patrick", "Paul", "Peter", "Philipp", "Rainer", "Ralf", "Ralph", "Reiner", "Reinhard", "Rene",
        "René", "Richard", "Rico", "Robert", "Roland", "Rolf", "Roman", "Rudolf", "Rüdiger", "Sadullah", "Sascha", "Sebastian", "Siegfried",
        "Simon", "Stefan", "Steffen", "Stephan", "Sven", "Thilo", "Thomas", "Thorsten", "Till", "Tilo", "Tim", "Timo", "Tobias", "Tom",
        "Torsten", "Udo", "Ulf", "Ulrich", "Uwe", "Valentin", "Viktor", "Volker", "Walter", "Werner", "Wilhelm", "Willi", "Wolfgang",
        "Yannick",
        // Kurz- und Doppelnamen-Vornamen
        "Frans", "Jo", "Hans-Gerd", "Karl-Heinz", "Hans-Peter", "Hans-Jürgen",
        // englisch/französisch
        "Jean", "Frédéric", "Pierre", "John", "James", "William", "George",
        // italienisch/spanisch (männlich)
        "Luca", "Marco", "Giovanni", "Giuseppe", "Paolo", "Antonio", "Francesco", "Carlos", "José", "Juan", "Pedro",
        // Doppelnamen-Vornamen
        "Jan-Peter",
    };
}
