 /*
  * One keyed modifier, which UpgradeEffectCollection sums or multiplies with others sharing its
  * key.
  */
 namespace TestAdGame {
	 public class UpgradeEffect  {
		 public enum CombineType
		{
			 Additive,
			 Multiplicative
		 }

		 public double EffectValue = 1;
		 public string EffectKey = string.Empty;
		 public CombineType Combine;
	 }
 }
