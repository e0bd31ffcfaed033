/*
 * Token kinds a query lexer emits: text, operators, paths, functions, exact terms.
 */
namespace LanriVik.Services;

/// <summary>
/// 查询词法单元类型
/// </summary>
public enum QueryTokenType
{
    TEXT,
    AND,
    OR,
    NOT,
    PATH,
    FUNCTION,
    EXACT
}
