/*
 * Picks one of four embedded trial license strings for an appliance by inspecting its storage
 * hardware and, in one case, its memory. GetApplianceTrialLicense asks the physical metadata
 * service for RAID controller summaries. It then walks to the first internal controller, that
 * controller's first enclosure and that enclosure's first drive slot. The slot's capacity is
 * compared against byte thresholds of two and three binary terabytes, and above the larger one the
 * physical memory reported by common metadata picks the VM variant. Whenever a step of the
 * hardware walk yields nothing, a warning is logged and the one-terabyte license is returned.
 */
using Replay.Common.Constants;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Implementation.Appliance.License;
using System.Linq;

namespace Replay.Core.Implementation.Appliance.Physical.License
{
	/// <summary>
	/// Exposes methods for retrieving embedded licenses.
	/// </summary>
	/// <seealso cref="IApplianceTrialLicenseProvider" />
	public sealed class BrimstoneTrialLicenseProvider : ApplianceTrialLicenseProviderBase
	{
		/// <summary>
		/// The one terabyte embedded license.
		/// </summary>
		public const string OneTerabyteTrialLicense =
			"AE3c71XyFXe+VRkeKAJnaq5nQeruDWrUxKVlcd4cCEc9XWKMiWOkC9rCbyO6c7WmHrIomSzGNVIcpAZTIEYfFfP68INarp+Ke" +
			"HmKli+sy9wbvi8xMia2ugnR+HmsLzXpvcD7Nj1WqIwU3lPkBOgYCtk+tr/d07/obRUoRNRpAJvQF8x2aEQcGGKThSaHQcp+wdoejy02" +
			"U8oAXZLRdCnwUMrd0JSUCEWnqpOwyfRHbRMLdEeYN7HOLofAQIYucs28E1rdVXeTa4j96TJEpWmkdW6cEkYmlcK9LYmbykkM2LZFq" +
			"MBzZZhZzfjRhLI4gJKV1CjO6Zx2Oes65YRke8+49tB2spdTwdzj+N13SzMTLcqqJJDSpW4WKlDB9oVhDFcno+rxrlwdMdexThX40" +
			"ijZLEH+3vEe58wQli6HVSJ6ahnOlulo6gBPpvwUOR5PGo5ZpOG0SYGw13O9/V9iIhk9Y5oPHSqnIPglEJPt85030tMlqVsqzKlq9a" +
			"MQhjkw0dq0Uy6sxYxL7KPaDUowEpXGKGdeHaYsA7WAACHPShW7cq6M0I9Q2cdgY5odubgKlK7HC+dZ/SnCbmGup7KM2P3bEtsVKYa" +
			"0ulBtOO6O6Z5lE6swa3kk42PRfvebtgceayjk8p4s1V9/ezmmD8S4tuBjdSMdwgkTY0yOExkBOTj/4MMxViDhN7g8EqOWXpSEln/D" +
			"i9/g2uQJPV5PetEn7rIardsSYzl27uYKa9vGML2bej7arFkUaCaY+zim7Lvc9WBc66Hgca4hyBhwbtvMBHA+1jzPbpP+nEbipI6UB" +
			"iGy5b2XRfjqgyJkUKeSQbdC4KVSppXaSHE+tObUh4fSDDDmam1aHmyzr4SOLW2yN695dpPNgrmzqqGY54eUr6fdI5iNlfqDlCjPPr" +
			"1xTGHt8CJvnCEnkzORwEQlMyL5LMHHoAAKhgCCgeNcKgvUO3J245tFTutX+ppea2/e0mStFgJeB9vaJtH9885U4c0xOVhYrMl8tIUx" +
			"4hvM7o3JrSyp+ywnn6MFkXUEnnQ/Uw7d9pTgEujOVgBtvqU0YGf4KyQtjP8ngBOUr4EYzOBTwfSXbzKhYCuztJuy3V30pJMWH8ymE" +
			"sOvgDK/E8GE9tSICsD6gUvmLswOM+8N2rbUR5xwMmJwGIIUyz1EsTmb2q2th2oZyBPm+XvOY32Na/0YoBg7QFDFZDWbtSBa0flr4y" +
			"qZrrVYfubGQzAIExiFgaV+2lrdSU5fmmBd5gQfISKWH6vYtveki3VGtEHbZHDx034UuBqEPs3vLQZCvwQ5sZrgco9GwNz8BcjnrPM" +
			"nrEaKOTiEIfSQAxttenU0AIHS4IvE732QydZhWzVSB76hYxGoINMUBOH4de6Mw701QAg8fKP5k8h4OSdYx01rUf63uz09l3yf8jtj" +
			"pbILkXjh7dZFmTWgtdGJsT1aNtMEQ4riB0vpY/C3+ihHYG7S+90c8qYpKsvW34B9/qcVBw+HinPdeFqUDZGavVmqoZOoEeuB6i/4x" +
			"SyPMenT+IUcTXWUJC2ilgHiU7A/qcs4WxP0nX46BsNTFnKcuZKqswztiz7We0BjSO5Xpc7DeLm439ju60qvjuhrNMUS1OK/dUeZVh" +
			"R7WHBfQLWmCBjBqbFYRjT7MA72A1S+Vdz89PbPd0lKXUEBp1FzJtQoBUp04hNKnvSi2WFZUN+ojqRAyLQDJTtg70Zc9tWm5ECIiOh" +
			"pn00tXJI9Y9x92hiie/jZRt5nBNFjpvqKxWqdXUA/ShaDuRxldiLGcq57jHH59NYHbGkWo6stOTZDYjY5bGwbKJJ3Z5N369Gtq7ai" +
			"HJekpwLT0p7lrnqETf5FiATGQeOrQWhbjM3F3y9CO6XdvxzeML1DFjeMmZj91zefJFjaa3LepYpwaQlXhpWwhjdrADQE/rmY1Tzw7" +
			"cqJWG6kW/nWSCRN0xog428BGevSpkuQ2V1f4tJCOLlBBz0BPO6vHL5Pf7sMN/cU5sU732sR75F6z8licJZo7gNZuT5CuRLo+zjB8s" +
			"RzPb6XYMRt0sGttkw/BiTiC3XzHMsShlJA94RFNHKCozIP2ZWfEuF5ThY+vPZ/fiypCO4tyeHQBOh/rxfDokZ5zjq07eFNgz8fXGy" +
			"CsFWp79ZSbjMu1etJuoNNZYYHLELp2svPr6eYG2P750GCuse0GiXo7DGeyY6rd5V37pdj3hunyWL14sAB2ZGVwkwkYY3wTPTGA4k0" +
			"J4REQe9i90xf6z8bX+iUK8ns+VTLUZchFezgxjPB53AJ23paYKVJ1nrKZJJOztY=";

		/// <summary>
		/// The two terabyte embedded license.
		/// </summary>
		public const string TwoTerabyteTrialLicense =
			"bawDfPQNAql4pWfMqI+ONs4rczXJuvZoWAq3lxOa/hIyBLgzMB/waSTevaGj8CJSrpriHIzwO4Wm2nRsgOnqhPl7rfQNc+5" +
			"dlDBstCubJrrnalPVbF7afZG7sA/4G582SIEZCiLCF0eIloTWtEeXpogQoNuwv/Nl32T5Ls0QKoGX2fhxzRJMwr/lI20kqg" +
			"UGDHKMkAF2m0GEuBTtrXw0zx2o7Rc2aqOleFD//YkJhNCflEQMyNuHfYrLYEcFIjHSefsXy1lZgiyUrE1JBM9IAVF0Rd4qA" +
			"qzz2yCMLcKQx4ZtEEAWGmgLrqSlWeG1Tj3kTEGvqOoupCLTx8Qk1n2/NJZeG7gotDG+tqW41FCkf3GQZEymgN244LMPuS59" +
			"9qSLySKTjO35Ap+8iImcvtwY9NixsWxBxSRTRk0C3P+0fBQfq2m3d9cYcQkH9fRnJcoxIWBFQAwyGSfVClp/HaAM5tRWqyc" +
			"Zh0TTxKIEIIXmyNQvM5/myBPJvRYeQnX2bZfNY4eruzBEUhGZokhSKBwHu6592uIjHUsSGPLP9MHOLdFxPw7i4X1CNqMsLF" +
			"K4x89xQHkDyBjytFUCSCHgrmsD2HWqAgUzHBR5p1BcNBfogZHQDzAanY84JgHNIFn6XbtHLaRQW7Il3C5axZVDgoXRzXOGvP" +
			"3JkposqB7A/ikg/kMxViDhN7g8EqOWXpSEln/Di9/g2uQJPV5PetEn7rIardsSYzl27uYKa9vGML2bej7arFkUaCaY+zim7Lv" +
			"c9WBc66Hgca4hyBhwbtvMBHA+1jzPbpP+nEbipI6UBiGy5b2XRfjqgyJkUKeSQbdC4KVSppXaSHE+tObUh4fSDDDmam1aHmyzr" +
			"4SOLW2yN695dpPNgrmzqqGY54eUr6fdI5iNlfqDlCjPPr1xTGHt8CJvnCEnkzORwEQlMyL5LMHHoAAKhgCCgeNcKgvUO3J245" +
			"tFTutX+ppea2/e0mStFgJeB9vaJtH9885U4c0xOVhYrMl8tIUx4hvM7o3JrSyp+ywnn6MFkXUEnnQ/Uw7d9pTgEujOVgBtvqU0YG" +
			"f4KyQtjP8ngBOUr4EYzOBTwfSXbzKhYCuztJuy3V30pJMWH8ymEsrMBq9kI/RQ3h/aEo4Wrjr659cNgogE6G+zC6S7ZHR1iGHk" +
			"5e4h7/A6wtCbWcK1JoZ1GiY+9e6zO6V4ww+JyhmnQonau2HIVdaxhTtHwf8MVNySwfutpq0yt/2CJs8dFLGSXdjilgQpfO7Cda" +
			"JzJHYUpYKQ2r4W2WDGD7zL76F4XbBCZsWeeixpGiOuRwKBaz6+qLFUlqw0bX42WBiF3pc09RtMH9q+WDzUVn8ddNHdAD2RpJE" +
			"2CPkugEgvqa9u+EoT//oRQEcRQ5ZeGJKHa3QUOJysWBvOabaCY4O9ZdWkSAH6lzHjEJgVbRM7WpttZh7DsYd7vNIBG0+cCz5ZTg" +
			"Fg5OsjOTPlzRERud04Yfy0DPHO5I2kTeODQiGdmylzmg3uvCB5ndPqfh9VGVP6oFUti4IFg714oCdD8PFTeurb/HvVIgKJouiDL" +
			"NF5gRTlvAoVAauqCKGYWMuWLchIFLi3Nqx4TcoBi3In5OVeFw+2zYh92KJAL14jB9qiKuxI8TOxdhbUXMtCZ2w7TpvTHdf4UTxj" +
			"NkJPSQ89JtE1/UDosFY2r/w/HHoNHe2WiSet/8E4lBXVWrGBkTGBK1p/uqrcqtfQI9VmAnSvq2UZJmR9nLQ58y71C3Jj1KwbeOI" +
			"okWfeKI29b5jxeRzgSkcP2Wm9TsyX45idkL54eVb8NW+chyH7ACDCsT38F3r64gRktDxYuQECUzbClg4Rue297pU1XpFsk+HLbx" +
			"WE9vQTZxclgd6pyaOfMhZlvie/0iRU2gm7mBu6p728LRz/ySMTpXNOUnrVZrz3xgqMuB44O+8OcjGqU9c0IT+8IZBlrwc6D33aZ" +
			"9IP7ya5wFv8QzQccPEszkrTfJR8LO7oLp8XxEEkTGjCRcAxoZvDdGsgVmqlSLuPM7y0MBjbyzbACykIuxqMI+rg3hIffwgso1fJ" +
			"zlfUdjcKdg5+uArh1gGRK6D5e6gyptWcQEN313eyXayG+eU4dYCBJkDT+f8NES2Fv6V0p1NFY3pTmpSZOJAIXV2RY8/yJWQW8GW" +
			"2wvF7/HB3kMO3wVGnfhoHf0039kMtfAi3YOMKphpqSZy8ASIqZguJzY9j3TCfgVEIsL5K7I3MvtFCJv6Ofml1Lw9C//md7k4PKx" +
			"H2JGZa/ihgHgSsAYnBIGrCR4f/7Y99CNWOUkCicKg=";

		/// <summary>
		/// The three terabyte embedded license.
		/// </summary>
		public const string ThreeTerabyteTrialLicense =
			"F90xn5RNCnq5NN2TUFnHZz1FDa8hpmICL2Ey+GOGKTGK56rPegtSqDj4wyXIMETLann0JpFIVHO8Dw/IxxWIHbi03Gp2HT8" +
			"DZIyI+D1Nul4qJiQZIT/UEbdtHW7hxHE7YXbaSYpbSBJmn1/yFGuHMKtMDeHlmZMY0D50h6DAb4/VxW2Pr9an9k6dpkpuh8" +
			"jSjzF3TSlugKF4PBiUJIfmh2QmC2Li030XZHuR6fBHzJknlWZEEaBzKLXt1T8q4Xb7mQhKt/CC6bLwGFtLPwVu773Uzj/O8" +
			"vdeT2u6b3GCBA7C4Bz/Yo8D8TGX00olnduWzX93BeA3bjuQdMtpBmNUwk5mDQ/M4MdclOAskq2zKk1idmbTjDmU8qVvvSIhVc" +
			"jVb3ZxZLyYemgib2ABFIjBvvGHEs0o8sMG9dZsO/shyiMrYQc9IVMUSY3V8eJS5AztM6J0kSdKugi1fxTlP396Exl7466AbqLv" +
			"/C0i39BSDcx4xDTjZ7ijFtfnkVYvLIijmQ8OQlRzv/Tz9/uJpbQvhx8BofiPySbQ8a3wbpfk6SspoHtumw1SvGjYmw/VuSBsNnA" +
			"+/zivMQBJ9/Yl3JcisrHru23L2hps4/DHOpmnV5s4w3wjgsjgNceQnVEnA3BL9xULRw8Qt/cmNr0kZRCAHfXi6t3SInDWq9JKxx" +
			"uRNScxViDhN7g8EqOWXpSEln/Di9/g2uQJPV5PetEn7rIardsSYzl27uYKa9vGML2bej7arFkUaCaY+zim7Lvc9WBc66Hgca4hyBhwbtvMB" +
			"HA+1jzPbpP+nEbipI6UBiGy5b2XRfjqgyJkUKeSQbdC4KVSppXaSHE+tObUh4fSDDDmam1aHmyzr4SOLW2yN695dpPNgrmzqqGY54" +
			"eUr6fdI5iNlfqDlCjPPr1xTGHt8CJvnCEnkzORwEQlMyL5LMHHoAAKhgCCgeNcKgvUO3J245tFTutX+ppea2/e0mStFgJeB9vaJt" +
			"H9885U4c0xOVhYrMl8tIUx4hvM7o3JrSyp+ywnn6MFkXUEnnQ/Uw7d9pTgEujOVgBtvqU0YGf4KyQtjP8ngBOUr4EYzOBTwfSXbzK" +
			"hYCuztJuy3V30pJMWH8ymEumRK6ep2k5lqC57lyrn9k68ok18k2lkJRMq+90vwZBZOvPKKG2bi3F+l2kJM6xw9eO8w/3HlvUWnIL" +
			"6D9bGzlIvMYuYH6SVZrLfC5VHeKzDtUOHxRGIc+KiMk3g+N8vCypXfxaCdpWDUgnd9NZSw/cYYEe987ys+HUocyL/9XsrHS5auTs" +
			"h9d6zCVS/SbX+opVINtNBNBs0zMqaUvaINeL43FbLh3SnSPMySQoPzwUza7mPy0XtGXRzWKEaU7Jpcrb0Gf1X+JZk8Rx+SXh1Pg76gO" +
			"+p5vnE9kt7rp8ujpnXqgROwK8iZm9+ItSm4zf9aAt5zrkHHmNfH5gyKp/b8P9y7ir5qQGSWIVH7YHgcfogUPQGkIpGRBf+gG2u2z/" +
			"UgpbfInNrnj8p3w0bff8b79zADGZK8NyfTKXQiacSZurOq3plvft7CFF1OrdZFvLtevfftM12YRZpfcEdZkZ4iHqZJWQAOHaoGD" +
			"zVZIk9MUtRXRGYmBUz9fM2LapgPI9AzTeTnK8VTMAzXz5Vb143RlbxKfZm9hEUYh6vrpPhJL+5XiB/dZ7jGxf0YP6Ume/kIfY5/" +
			"eGAmAkjDNSeYjlTip1DZgVa9no00yzu69sis1wVvDJVzOowey3rBrFnuwNnDWe3TU78qqSLEX84mYhXaVQl+WU9bt0O+SzGf37GIV" +
			"w2WSm0TonSlZR8p3ViS58ghgLHmgWodTiTsSwH2W2luP1n/l1hDhfhn3ezeZpT4raMirY1hQLYmeyltlzkKBrqgrPSaEjLNVnOYs" +
			"Zzho+D8FNBhMDsDiaXA5lwxrfI0akgYIzO9n5+flbMBRnNT6wH2ak+GkKBmbh/TJGB3PqfLSDkMFM7HF1r9VSVRgp+VEdvaCM8zQ" +
			"oDEOIsx5gj/761qi/j7PXnfjmJCKV44LMAzet2isxNpxn4EnPJykbDVkiv0qMuP9oylVwadjyPtaNT1UPhtY8yL7mJ/mdN8bFosG" +
			"iALiCq34DBzqeqxPUigBj/U3TL62pruDZPVdgreDUGSgcqF5Xm/MpsCbj3AKOYvaY9IsAQR5Sm11thngW5JKDuo4D32VwW+1xIokS" +
			"OaxruaRvb4ckyEaoEg400W9qlDk8+GKo0s//Do/uX767zT169su4jtwT10w58a8hipYj7zBgG7RbuHYpLPRaY18Gf2xY=";

		/// <summary>
		/// The three terabyte with VM embedded license.
		/// </summary>
		public const string ThreeTerabyteWithVmTrialLicense =
			"ixUpYzE4gfCfk3RdJzzip6fr76UPoMzN7lrDmAaxrNDBx82FCNjRSJK5cZaRVYIGZlM0TSHIsjOfUt6WkrD46MafvoIgirm0x" +
			"9tYWqi1FA4sDLE6+CmDlLjg/PDw7+MJQ/BWnAYdd7hyJ1kkCTCgEeV5Ix77rHGPoPuV1fITy+dXtSHb1tW1vrP3gu39JG1Kt" +
			"0YPCyw6npmdNq/nKq4BJAsHj7B+fQPGjsRyvpK6J/r5AphF5q7h9fXd8vBqHPTPprKZC76z3VoM8aBr1sMTBaOZ" +
			"yo9DlvfraWzmzUwef9//ul18fL1ItqNjux9jujLFfplCA/ApiHAnWQKcdNjzVv5lfypSq8cTje+i1g9SwmXQGqgO1Mrm7uK7" +
			"jMgMoGpOuomGhcEeHpDUJNbwpFmCMVHrKUJJeOUnLl9svPLCTYGSPhDAKOCyqCZlt5X3wa6LGAmGDhPayXR2xNPlxN+VWy3B" +
			"P8irak7Q3iVtnWWjxNFcfSQa1JKXLxk/dYxy9c6vWhPHNSCovAB+QDZiAa5gAKHgiea+HQ29GolfNUGUxY/dCTb/KF9G1g+SN" +
			"bpq8Juq4gfpI3LaelB6sinAk3SbbZQaLGQ1e5KT1YMZaDsBH+oodzLoT27sxfjgoW/u1WTfUDbKrtkOsUasLuk/TzKUXmok3m" +
			"yLOQDmvYRdOjomxycxViDhN7g8EqOWXpSEln/Di9/g2uQJPV5PetEn7rIardsSYzl27uYKa9vGML2bej7arFkUaCaY+zim7Lv" +
			"c9WBc66Hgca4hyBhwbtvMBHA+1jzPbpP+nEbipI6UBiGy5b2XRfjqgyJkUKeSQbdC4KVSppXaSHE+tObUh4fSDDDmam1aHmyzr" +
			"4SOLW2yN695dpPNgrmzqqGY54eUr6fdI5iNlfqDlCjPPr1xTGHt8CJvnCEnkzORwEQlMyL5LMHHoAAKhgCCgeNcKgvUO3J245" +
			"tFTutX+ppea2/e0mStFgJeB9vaJtH9885U4c0xOVhYrMl8tIUx4hvM7o3JrSyp+ywnn6MFkXUEnnQ/Uw7d9pTgEujOVgBtvqU0" +
			"YGf4KyQtjP8ngBOUr4EYzOBTwfSXbzKhYCuztJuy3V30pJMWH8ymEumRK6ep2k5lqC57lyrn9k68ok18k2lkJRMq+90vwZBZOvP" +
			"KKG2bi3F+l2kJM6xw9eO8w/3HlvUWnIL6D9bGzlIvMYuYH6SVZrLfC5VHeKzDtUOHxRGIc+KiMk3g+N8vCypXfxaCdpWDUgnd9" +
			"NZSw/cYYEe987ys+HUocyL/9XsrHS5auTsh9d6zCVS/SbX+opVINtNBNBs0zMqaUvaINeK+9nmrIvNbtSrl5J2IC2gBZz8KRD2ZY" +
			"TkgvSX3m1J4fU1k7qy6jzyzsRfwr3tPB/togPZqjBZavE60yNPOaZSFxZlFXd7LGeO4CSSj7p6N4wcvZMyj6ZKv+ZB4VP3/PGiI" +
			"+IDZOfoKtQfW3N9MlOO+7AiiqBvuFz82nXZrKTdYUZ6m3hzzdUWRLcCH4OoGZLus46QJc4xKND5Iw6synjLEuyD4j79+35b7WvG" +
			"wYZn3e55wrfWqOtWA09Mri032+9gSRe7flJ3FzoULsnpG6HSJqb3FvUDYTjlU4rSbdiY0aZ4V2U205vX+C1UlkOe7OQZ01sHw0E" +
			"yXvRurM9R5OTDW9jDUg1zC6xnE1Qk+MW5tLAemFSvfiOBuucrG3KG8LqL6e+mBM/CIycyTCV1Vh0HsEKaSpI1FH1F5ES1HipR7p" +
			"/Rlr2N8DNlXA+X4PPdZdN/kK9hXPakDYR+jYEuC/C/XNmbIcqMz9z6a05uAb2ycIi8sAL1DJA3AtXETOKpT74K/R5CBStZN9AoE" +
			"jMfvyjaB4DhU5NCqoDhWdXY0rbf+X0+QAZQ/0N6l3FAqTKoydXkMmnDAoOIcNcGt5QSInIjjZCdyvCmMvFVOXM6p0bDVwMZXYPq" +
			"M2hwzNA+Hcaw9CLr8hh1qqTeV0NE9hF5UWhj4kB5jiD1WC+lvddhB8ruQe7oN+5gqKMDD4ICO3imtZNEpmVoEtjXpczsK4rL6vr" +
			"pKpk0vgrR9aZT+or0t6WPfJ99wHBS5wCddj+i/addh8w00l62PeboQaEcisX4XaEB1K7xU/P/4xEF6PFR+ewtVXBpQl4/nVuJ0C" +
			"hwFj2IHDLHFg70rWXnkvnmge6PErPFCLn5sNl5GCZWLKHDk1345hAd6cBgnJ9YtXLJcTkKaTC5xVjjj/4KKZVsnhHGMJrtN/ssW" +
			"9RkpWmtYbh1nrEHdCQwATYsq30UEoksCJUh3U4U=";

		/// <summary>
		/// 2 × 1,099,511,627,776 (2^40) bytes. Comparisons against it are strictly greater-than, so
		/// a slot of exactly this size does not qualify for the two-terabyte license.
		/// </summary>
		private const ulong TwoTerabyteThreshhold = 2199023255552;
		/// <summary>
		/// 3 × 2^40 bytes. It is tested before the two-terabyte threshold because any capacity
		/// above it is also above that one, so testing in the other order would never reach the
		/// three-terabyte branches.
		/// </summary>
		private const ulong ThreeTerabyteThreshhold = 3298534883328;
		/// <summary>
		/// 16 × 2^30 bytes, compared against PhysicalMemory only after the drive slot has already
		/// passed the three-terabyte threshold.
		/// </summary>
		private const ulong SixteenGigabyteThreshhold = 17179869184UL;

		/// <summary>
		/// Source of the RAID controller, enclosure and drive slot summaries that decide every
		/// license choice here.
		/// </summary>
		private readonly IPhysicalApplianceMetadataService _applianceMetadataService;
		/// <summary>
		/// Consulted only on the three-terabyte path, to read the amount of physical memory.
		/// </summary>
		private readonly ICommonMetadataService _commonMetadataService;

		/// <summary>
		/// Initializes a new instance of the <see cref="BrimstoneTrialLicenseProvider" /> class.
		/// </summary>
		/// <param name="physicalApplianceMetadataService">A reference to the <see cref="IPhysicalApplianceMetadataService"/> instance.</param>
		/// <param name="commonMetadataService">A reference to the <see cref="ICommonMetadataService"/> instance.</param>
		public BrimstoneTrialLicenseProvider(
			IPhysicalApplianceMetadataService physicalApplianceMetadataService,
			ICommonMetadataService commonMetadataService
		)
		{
			_applianceMetadataService = physicalApplianceMetadataService;
			_commonMetadataService = commonMetadataService;
		}

		/// <summary>
		/// Returns the product activation trial license for the current Appliance.
		/// </summary>
		/// <returns>A license file that provides trial functionality to the product.</returns>
		public override string GetApplianceTrialLicense()
		{
			// Starts as null so that, when the catch below leaves it unset, the null test treats
			// missing metadata the same way as an empty result.
			RaidControllerSummaryCollection raidControllersSummaryCollection = null;

			try
			{
				// Only ApplianceMetadataNotFoundException is absorbed here; any other exception
				// thrown by the service propagates out of this method to the caller.
				raidControllersSummaryCollection = _applianceMetadataService.GetAllControllersSummary();
			}
			catch (ApplianceMetadataNotFoundException)
			{
				// continue - we know how to handle this case
			}

			// A null collection (metadata not found) and an empty one both lead to the default
			// license, so in these cases the caller receives a license string rather than an
			// exception.
			if (raidControllersSummaryCollection == null ||
				raidControllersSummaryCollection.Any() == false)
			{
				// The same warning text is logged at each of the four fallback points, so the log
				// alone does not show which step of the walk found nothing.
				Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");

				return OneTerabyteTrialLicense;
			}

			// Only controllers flagged as internal count; if several are internal, the first one
			// in the collection's order is used and the rest are ignored.
			RaidControllerSummary raidControllerSummary =
				raidControllersSummaryCollection.FirstOrDefault(c => c.IsInternal == true);
			// Reached when controllers exist but none of them has IsInternal set to true.
			if (raidControllerSummary == null)
			{
				Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");

				return OneTerabyteTrialLicense;
			}

			// Only the first enclosure on the chosen controller is examined.
			EnclosureSummary enclosureSummary =
				raidControllerSummary.EnclosuresSummary.FirstOrDefault();

			// An internal controller that reports no enclosures also ends with the default
			// license.
			if (enclosureSummary == null)
			{
				Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");

				return OneTerabyteTrialLicense;
			}

			// The first drive slot alone decides the tier: other slots in the enclosure, even
			// larger ones, have no effect on the result.
			DriveSlotSummary driveSlotSummary =
				enclosureSummary.DriveSlotsSummary.FirstOrDefault();

			// Likewise an enclosure that reports no drive slots falls back to the default license.
			if (driveSlotSummary == null)
			{
				Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");

				return OneTerabyteTrialLicense;
			}

			// Worked example: a slot capacity of 4,000,000,000,000 exceeds 3,298,534,883,328, so
			// this branch runs; a capacity of 3,000,000,000,000 does not, and falls through to the
			// two-terabyte test below.
			if (driveSlotSummary.Capacity > ThreeTerabyteThreshhold)
			{
				// there is not an explicit way to tell a DL1000 3TB from a DL1000 3TB(VM)
				// hence we build the common summary metadata and use RAM to decide
				var commonSummaryMetadata = new CommonMetadata();
				// PhysicalMemory is read from this same object right after the call, so the memory
				// test depends on the service filling it in; the false argument is passed through
				// as it stands.
				_commonMetadataService.GetCommonMetadata(commonSummaryMetadata, false);

				// The comparison is strictly greater: memory of exactly 17,179,869,184 bytes
				// selects the plain three-terabyte license, while 34,359,738,368 bytes (32 × 2^30)
				// selects the VM license.
				if (commonSummaryMetadata.PhysicalMemory > SixteenGigabyteThreshhold)
				{
					Logger.Debug("Trial License: Running on a DL1000 3TB with VM Appliance");
					return ThreeTerabyteWithVmTrialLicense;
				}

				// Reached when the drive slot is above 3 × 2^40 bytes and physical memory is at
				// most 16 × 2^30 bytes.
				Logger.Debug("Trial License: Running on a DL1000 3TB Appliance");
				return ThreeTerabyteTrialLicense;
			}

			// Example: 3,000,000,000,000 is greater than 2,199,023,255,552 and did not pass the
			// three-terabyte test, so it lands here and receives the two-terabyte license.
			if (driveSlotSummary.Capacity > TwoTerabyteThreshhold)
			{
				Logger.Debug("Trial License: Running on a DL1000 2TB Appliance");
				return TwoTerabyteTrialLicense;
			}

			// Any capacity at or below 2 × 2^40 bytes, for example 2,000,000,000,000, ends here
			// with the same one-terabyte license returned by the fallbacks above.
			Logger.Debug("Trial License: Running on a DL1000 1TB Appliance");
			return OneTerabyteTrialLicense;
		}
	}
}
