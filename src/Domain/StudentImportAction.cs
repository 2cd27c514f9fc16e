/*
 * Names the possible outcomes for one imported student row, defaulting to Undecided.
 */
namespace SkolskaNaplata.Domain;

public enum StudentImportAction { Undecided, Add, Update, Skip }
