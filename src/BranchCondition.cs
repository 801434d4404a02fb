/*
 * Lists the branch conditions that X86Semantics.EvaluateCondition tests against CPU flags or CX.
 */
namespace Translator.IR;

public enum BranchCondition
{
    Equal,
    NotEqual,
    Carry,
    NotCarry,
    BelowOrEqual,
    Above,
    Less,
    LessOrEqual,
    GreaterOrEqual,
    Greater,
    Sign,
    NotSign,
    Overflow,
    NotOverflow,
    CxZero,
    LoopNotZero,
}
