namespace rnp2to191
{
  /// <summary>
  /// The state of L'Ecuyer's combined multiple recursive generator MRG32k3a, whose period is about
  /// 2^191: the last three values of the recurrence modulo m1 (s10..s12) and of the one modulo m2
  /// (s20..s22). Module1.ConstructGenerator seeds it and Module1.NextNormal steps it.
  /// </summary>
  public struct RNP2to191
  {
    public double s10, s11, s12, s20, s21, s22;
  }
}
