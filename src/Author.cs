namespace AcMonitor;

/// <summary>Промокоды автора: итог проверки введённого кода.</summary>
public static class Author
{
    public enum PromoResult { Activated, Invalid, Expired, AlreadyUsed, WrongPlan, BadSignature, CheckUnavailable, Forever }
}
