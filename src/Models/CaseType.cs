/*
 * Names the letter-case choices: none, upper, lower or title case.
 */
namespace LanriVik.Models;

public enum CaseType
{
    None,
    Upper,
    Lower,
    Title
}
