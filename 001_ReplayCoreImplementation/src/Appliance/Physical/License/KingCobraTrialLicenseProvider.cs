/*
 * Picks one of five embedded trial license strings by reading the appliance's hardware.
 * GetApplianceTrialLicense asks the physical appliance metadata service for RAID controller
 * summaries. It walks to the first drive slot of the first enclosure on the first internal
 * controller and places that drive's capacity into one of four bands using three power-of-two
 * thresholds. Only the top band also asks the common metadata service for the first processor's
 * core count, to choose between two licenses. Any missing link in that chain falls back to the
 * five-terabyte string with a warning. The two injected services are the only state and nothing is
 * cached, so every call queries them again.
 */
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Core.Implementation.Appliance.License;
using System.Linq;

namespace Replay.Core.Implementation.Appliance.Physical.License
{
   /// <summary>
   /// Sealed provider that the base class type lets callers use in place of other trial license
   /// providers; its only override maps hardware facts to one of the public license constants.
   /// </summary>
   public sealed class KingCobraTrialLicenseProvider : ApplianceTrialLicenseProviderBase
   {
      /// <summary>
      /// Default license: every fallback path in GetApplianceTrialLicense returns this string, as
      /// does a drive no larger than the lowest threshold. These values are opaque payloads that
      /// are returned as-is and never parsed here.
      /// </summary>
      public const string FiveTerabyteTrialLicense = "iCaSThy9+8ZNqfVA6hEsCMpwzjDNqgx4rqXEzuySyi/Ce+Y8P7hDqOqkC7HNBLIAIPe2XMqFXe1yfQPKOnL/YrhY69J/iH2YLzVPWvtI195hMGzWLlbBIrpH6yrllwd0hUtwQsq1TRr6PdrBgnAmOGiFr/sDo5C7V3THXBw2HImoACeLVX462Yu3BuculxKb4KhgRdB5G4njO4mZEBlWRwRjKne1bSOO+GZoTa13WNRGpWkgEPZ8tu162aZJjOF6ucr7G9YutI0HRe/3rBhhYZgxvVZfCs5fUlM9D1hx+rSrkk4kZfsner36F6yycIzLRIlmu+wa30FZPl9Qm8G6LLB0ae9VOrNrzRcuhy3/09gDclV+94z2n1l1avkbCMEyk55w7hTh9Q1lDp9RaKVlKQa+x6jldqnYDdZCKIFuasIcMJWNRaeMnA72WNpVad4TbQ8khn8J4h4m2qmJEchATsJcspVdVZyF7ytKrSYpV+UY1YryMxQezl6AgGDIHLMJfBsiB4Dr/QGj238irpj4uK6HlBITGJW3pwhyc8nPUNXmfKnBUIL7ZLhVjTuiEWa4gVCtam+8pv2uIbCnNHTlU1/W5k8ni1Cpxn1+IOXLO4GVHt9Tc7SnTPGHjPa5uwQcMjlJ14oOuZ6nqXhd9nH52LuNd0hNimkfIk7+7XTVZsUdPpQhD6g7PwCUGhOHww/Zl9/d3xTCOG3CfwQm1uHmyszJTct05sJOy6vZLH1ogn7koKkCeSjI+hbo2Nrg9UIz51Zcpl9djFnhhjpCZZU+3kzPwtN+xYijnW8OAjNe0d9LEdanbrLbCDjCVydQ4IOAhfMfYCU+nZfFv8tODLOtpr3yUadcs3JMSO4vB889ljGQhlfzfgON06fJl7gzU9gFrfwArZpCHi6iKPUl7UFplAVahrYNhQFvKjE4UUNYbIRRjnFVbmUpPveRD4N678vITebW+rkdy3/g2lRzYqAtW5ktKfE1576J5x8vUKcRoFu0zXRo8viF6g5HgPpq+ddvb3CSnBLIfyO/Ao8y6zGbAmfAEuCsclI6XKl6VsAncZ4spNXGs1RBhNNOrrKMfeIsTKgvcQax9R52tPHRQ8cyOcQLZYWHPZl+xCZSIu9i1hWrd4Sl+YzeqrlSVvYxZWDkR5SEO8JFEb3z7eVnY14ffISuRl32usPolIsqsnJ50tQarOArNYKLeMqvrRtthprfN9dSFGKf19KdOJ3QlLPYSENHV+hIoKvMtUOrmORpEvQPU0c+jL0v0/UEI2pJ0kDcTjCLS5CHK0wg0i16VSM54oHYNe/Pnap3o/0bwI8bs+ryJ5g7kdvP/MHZ4taa7wSZ14848bFH0V+KMYoG8YCjIYub+L+R4n7pJRPo0hRL3oDYD7HDsiTCbaOHyez6cUIGeODF1XBbfFfo/FL4r1Pw3VzNnKdjgLav4T0KS6pAyDuQ9FpM/bqIGVf4F79C/KsmRk40T8LB7qQqDaUSgH77lt5k40r4h8c3T3LYuaUDiH3RT16BnMdf/rqtQl7bKFOJRQ+C9PJ6tTCvDgZXZH5VtVsPa/2sStUgmsyMuMAx0v2ZvUL0mVlS+5ruYnqgDkD353bLXpVY9Lv/6Qyp8IB+6P1YtVObuJhqjc2sTfPMcPn2By5n7hklzleJFJ/jYbFJjq3RYJXLXthCT00IJP+mNFqy1EGQFsErhJWBiDV+zirhaN0tczw8C+RZEwSMRIY6AcgQdlN0nHURNFOCShDhXooc6o6oYpOno3al+04XErdAHpnisLctr+xoMoWRU6xczi32QmFJ5Mgl3PiB/hHpYL37OEUSuSEX0H9g9zY3rCVC0LPiOP8fXtc9tMCOpQ2IDnztecbvOS/kmjRI3Es4ya5wrlKwuxRIdNtVhE1/A5isVAE3k9wgVcYW5HIVKJnYNAapITIZYG4b83Qs0OGvAM6vpRvUkGDpdiqMdBD4mZg5MIilEao12GQDxgNh4lkQzWavFE4pc9uQcJ40JSQeuhwSzSz/JzYyQ0NFsA233iCSpwNihZJLRQNakT89LzyXL2oTDPl5kaGr6ixCn8G72IUvGUGrdNW9vRudQ2iplALXANOAS5wc26BtDvQoOmZjRKUjfBnRyqrTlZldwrukUsIg7HLYxAnx8e3QvthUdYVYITG19hIQwiE4bem9HDzW3gqEAHh7lU+qFZoNCzneNxsnK3MDWpDruNuS/7xPrMUBF+Q2dPb5SqFhPFUbqfN0TrxjAIrll25Im4UK21p0/GT/UkdATqNHtUmyk1jDZ8i=";
      /// <summary>
      /// Returned when the drive capacity is above OneTerabyteThreshhold but not above
      /// TwoTerabyteThreshhold.
      /// </summary>
      public const string TenTerabyteTrialLicense = "QvPPwDyyr8jp1o/KxGJF8/+sutDQashd84RmB7MEkB5BcB2gWnGVKrVXd+/v/5HLCxV7He03qLpHZYwfiBU6WlNr/5FYpnpbjJrd3Arm4Ydi6qK5x3vayO4CQLfVuIdeszbkorbnm+Szklq1is0hyd4JSM+7IYvQi8mWNHL7QsgY4uWwcfRcVN1ZpQPn2TU696smEJb8yGBNW2OUkcC4ErvuqStQvr1Sc5GbmCvLhC9JRB9KDujicGdzXY5L6UO3lwnnei+8rsPGpBrfGz1BaMF8W6NjPQpmt870dg6LlQzcPeffz6Seczfi1fBzvtnFMT0RUF7zBCE5rsprkXSpaP6+p03oCrwHYIf7B9rdVh0V0iXFXAvX+dQKjWMqmDq67NdpdKi6m7PJQe2RnqaiQIu0peRi29q/dOl5yVyjcnyXf8dP0BQNSMXtOPWWjVuKEj0UmPbn8Vv4RS1MLHSeWjJfgUClXw4bmLJV61JlXAFcspYv7iLzZcmJPRB6xkEtedtV5ELDiXiBtMrE+Odr/gG48D1mMbmrRDQrbuNivTmpWwG+ejMQ84RoAL+RStCIUeFc274OZyRe8ORgKKAQhg8IwHyy29Vd3+X7KOHlvcN9WirAclhBCb8Sc+jYAQpb3sJ2Lv3O6JCHcj/xSnvpF/xytiWl3nDmjI2ZZOLDlFSwGyQzH4s2YbHZVhHWpb/Kd1/l0yYYEV6CuhVw1qDgbzxOBfc30fREp6vOJH2pfs2kvWwIpYjV+hkw4Pcq7MRl61Uldg4gbWvvfvvKOWI+4raZrlN+dInquT0APsNe0w5VWozpnkMaUJwKZljE1YEQxsNaUBR+aYrPz8gZJZOyxq6yIvprx8PAFP9vE058quQRyonaijCM39hJl1jmN1nGkviTiVgYWo2tNMKe9IZumRIyqnDDsHQnNoV8MHVHmWSAuaVYzdCpOieDY2U822vSXgiJ+plxu5/h7vUzJzWwY1zmCeQ3542A7i4cTXnQfMg1eISc5yaO0o5QmGoz+wncd9PBvDHKuwE/Uz6t1xEsTmhJRkJhfjP2IIt3ZkVumX4amKHIk4FLwKSNlcXWpgExIBlzsUdo7I32iVBDL1sgPjBVOTmBTrnAY2O4uEM4M2B7YuKsNQZlQEOEc6mugKKnyhGAQD9EpvH/+Ni8mxtJsNrNOeoOYKyD8fQeLZ8cPJmELtppoBpvfN9DK2SXt1RXq/HqctV/P8+EJG9IpO/jDjqsXRyYuJ0PGGjLkxu0K8+psg0lLqE+P8yDGOcdWHpMQ0VbSx7gqSTeFAE/nOe5fl/4VHJvV/8aFxVSTKiQ7dOSCjNec+oGoL4u5GVsNFvSu1SrtJoMJvn6htVmI15YDEQ3DL9pqmD6Hx3jl1bKrDWhdat/BuTnc02rJysW7mASZtbW+HsVnfdBLjaw6tjzQzNUyP/O2wVDgfIejaqKY4R1Z2OsbkpNACp5L9JwK1oET3zgw8tqDgvv8ifBR4Jc7zW0Y6prOjyJEubyidQw7k508FBOq8as7J2rFe3Oe9BDdtHvo6NhT6R7EZTktIV2XtsQb2CHR9zHpFkOgG05Nsmd1mvPSwBwfOcZ3vEhQHSpzpSgeQr2v64aXh3hoNPjfIvvVS+QXkMeIqgcKCmgfKLuxC0fpym0HB6nIb+g6aYRWQtSto0V3nW41v6XvebVik7EbScX2w4p3JW0ae2MazM3lpXKDkI83em18NLiret8dLAPq881rBZnobOJQ7NQbmGBgqDZ3hLghwY3esWsAjjpBkBPFYAA9AqrQQNa+KOkGgK41IlL/gy4MtasB0kc/7qnhq6FFQ1lHB7WDVE3PQrLOAbURVBFoSG3uhi0a/KHI8/+79vHdeHgG4Ih1vAmomLm0PujKNkz0E1jN0LibbKm05yqpSNNHSnp1Rayr4K7+v2noIk1sL3Yp6Tk8h6oZncfKP0bkUrBllNpvVRBrOOab+mn7ut5FlKZBc95xvmBRpUBnIytYp2jKaRu1oEk4y8ugCDuoQPTsUGOTzdR36+4DFVfWASUu/tKN7zyOlIQaqBGVgo2W7KajIb7YjyZfZzvXtrv/kVA+mv/z5crb6m4IjsMnvhMeJ0Ge6ZM1OndlFQhPF5ZS7t69L3us/fFnDc/fJeHSjb9hP0AhvYrhGDWZEVayrUmTkmDoBFq+vZ3sG3OwWyavabfkdqpvncshxnQGbnKDhGn39XItRPs1KJh9WqXEi2bRB2KpcOxDKOfQPc3lsDzL33zt359xGmDRa14cLD7t6ObtemKk+KulkE=";
      /// <summary>
      /// Returned when the drive capacity is above TwoTerabyteThreshhold but not above
      /// FourTerabyteThreshhold.
      /// </summary>
      public const string ThirtyTerabyteTrialLicense = "Qhn6rDuuf7ZB4XhBHUEI2kOGPUbmNyOBtCTKim7/+lNmoUEU3E46H5hemhYjHAEUNRYufEi5SnhTmBtoG4tYkNlJdCcId8ew2P2iv5uOR2xfb91tBlErrOIFHn9iULD/HmTSPY65ZSn3SfTB6JjIb8CL3wEwNdVZBpDc7EjgjMnwoavSpxTuR7M1ljRNNqgNA/rDi/efEVXjH0uHx+jjkvzIN+atsXEUSnMzUhBjapjqLRphE35xkDtX5yPWdtPydygYutMljcLQ+stIAzfEP2o3JCmVrvt5fqxIpAWNCt25PPu+TCTge0Um5EKqkqtePUczD/FtaBIn7tYUcNSteYd6LB74hYFv+e5JvbSUXMPCR8v9MiJU6xgoHM/cU/AlwSCkDUVDz+lRVM4kxYmTRt8w4e31Wfk0RZ07J+hskdA1uYSp1gPm/7GiOvMuoXunRLA30mcpAXbf6IWORGJRF69gAlG6ng4Oo0i4JtofwTNym6ieGJmWuSY0K8wcDYxIP3O+0+6VwPFQ1Xd0nvbRcg8zN1kfDrpRT5YEMAl+cWdiCaEWtaIF16YeMpQ98FeBQaLFhPk7Zzjucq76RC1EMd3eMYEvyIdAs4tyECUBIOAv7rw88aAitfWCNrmDPQpmtmDJU9qOLvvais83xQsrok7uUsLFhbT6VIomyM+KdKLvZiMhM2e4XyVZZkXAfd/Qn0/j6eXKFQ0IwfRe5oNkmxsHFnx50wTXu4wTCV5vyr7cyWnUpJvL+ckx8Xbg5HUm05Pxod1tmRidtuwZHHC+5liYbfD+aJisvW8FQnFw0f9DYiggbmOsQYmJKxgN7NIJkhPzMRS+eVyWd3nMXGGoyu2rAbskd1LENT4bC255cjWWmydcyrFR07oFo7puB0kVdreKmYxJQh3xXGKo7CFnbPDmddZEiROxZhG5DQXByIAWosTPaaVvJdfKK0A432zTWvfN+irlm5/j5rNhPcEcJ3hmFeV2424Q7a2oIHaKpQn0dZCs3hdH1n9GjOzf+sgwa5CUdKIJjqS/Jh4f3pNvBeuKGnEgihI3TWw1CuNfdP2aqOOXp4RYwOOLdhMJovBxSOzmaPof7B02uAETQ7bxMshG0o0ARu8tTkctBbGP+0HV1kuDJQ+Agk4XFdKaiCWTedR8gmB1lEzuHkIA714QfNxf9NNBK02Fn0m2NBC1c36AaIstMvsPqLHHVOS/bjRTeA+3DT4tA2pyR9eYzFEcScvgNWP8FOhUvrNgJxyRGuFcZcURAo8QGSnRF5Aip1DzZeFjIpzx/tSp6TkjMU8sYCrSf971aSBFcsLR9AuVzi2MA9s3ukgYg3C7FrBR+5r5CNb7YmjfFWO7S3OPzXAmm13gNLFKc+mHY3o0Uu2MDvKKS1J7DgR1rbsPPJcrZA+dWYMuMT4p1YATtJf6NOWiYEtcPvFctTRXuGPK+7K0nUBs41E1rNHHFQR6w88L5lvI8DZIfEe9B7uemwUnPUuD6SuyTeI0XAQq3d84M+R7sQ345iB+fDKVOOsM2Fh1dVITJ9ulDEGpIZu16ISyvaxG/C7ByNt9VUmX+0dvX12pKM1kI7U03EH2XHOBxNbId5o9VRRRvr6hm4loJKxZ3rJ3JFC7ANAGtMVVWi4s78kNJxaFRnJ9AFX9n57TVcJG8A3PNpJmrf7Inf8zBzWnVrt79vsHzpN3Bd1z3tUYjzHK0z+Q1BOwrN4UbMJJYEs/Qsu79y/gHyvZM6WQuhcW3dywoPB5CqaLSvDl6L7xjpTTTFALHpa+tWPe6ZLfn146vfaBGskbm2joM0f9mus1Wb9Xu9iFRb+6Y6A70tFA82KRMx8DhCiaS0Qn7Ybl/9h+WU0R24VM6JBT9Gql0zDQ79NPEaq0YyKjNxS0MbeDR/GUJT/4cc/dTPNbq4LxjV1oXrebyT2TnPGA7IEFOj/CmixYbp/K1pbI589X++cEqyMtRwcrmVrpm8GB4a5mgdWlzL5L3B32+GtD3yfhabw/HUw+XGlwisCR7NEnPC9Wk5ncMaw+uk/Taq5eXsgnSgvb0qYlDjHDnid6sTpQyT/qejz8TzF7+ePm8GXPUTrPkCJauLNXL9zumLb/T3c4dKV917rC9ujONSBd6ll0hr87d2vvUQkmtH04bWUhxKxvl/FOv9C8/iupcBMzWFoG8UCt5TcaAJ8okmCw2LNMBIr4tGUos81MdH0VOJTUGwIhK5kPVaLX0SfKZrcfc3Rqs9WWZxsAg0lDkIGumURfCTMX7hQt+7YSw5VLPq57rU+z/6/WhD7=";
      /// <summary>
      /// Returned in the top capacity band when the first processor is missing or has more cores
      /// than IntelXeonE52640CoresCount.
      /// </summary>
      public const string FortyTerabyteTrialLicense = "dMrjPgeeaRKak+tLm4Zyk39f2B74RoNzXxcgDxq3ky4Zp8guYks+X2o6mUVGRfOMPNR6dX2y2S2KwgheR6yr/nfcTWZnogYdLHOv4zVPEkjHnxDWPgPT1PJ6VHqNDfQ/S0gkIPBs+6v+0bnt4RzCt/7pwebw2USQoi7eIc0CEwO6Fvfhkv496yVSw74mhO1ttIeVQghy4oAT1EaQh0W0LRCSxie0uuWbSQs2ej76r11GBICUtGjiwnm8UjXIP3Ey98Tv6sd1DMop7CsMU+E7sqFdSUpJMRDUBk046aT/LMae4qiQSJ+rMHAMDBV7Fl3JOTucb/cC3W5l9yM7t44446eLTH/X/SMaEJ9oaTN4XpnKM70+oIDnfFRWNUwMWiMLBY6N0t2PjiHlPwXsrbHu8svBfdMwhSSFvtImSICWSfb2rjYceL5JvZkVXUiXTm4dUNMdhh5teDr37YmdLkzOshmmrHi+CRlYExr3F6Kyt/E3XvAl72dkpUhyY7crKr5FGUJlTZQbwPtY4ClJ4gIfwvIOgJ0Bz3e/kjneqYnLd7zJzmqN5Gz0j/cFdfsbqRC71bkWRGF4z4dCG/MQ6HIuA67s5JH6W2tMReL8FnCvmha8m681gRuvbVUNu1dogbP8U6nNr4GVcE1hQHXx7VEnmOblb+xTwHOZw63NKT+DabLyRvJgD9y0HsHEKuPQox/Do9/f8mGPXV0GhlIc6lUfednEWkd55xVCh3iQXJ5yne1erWeVpYoL+tsy3Hqx5WQa74Cqoc1kyMmfpzzXKTO+9nwCcvW+cPyakI4LUjWr4u3WWxojmtQwHMeARyjN6BQUdfYqXQJ+kHlWi3xZJKDxrf2dSaual7BOMZ8lS765ttURcibmzoIT89iYv8ymB3gHemcInYhSTv9uQBPa1UCdpZVhejVPiTNnKwI4KQZUoMPYbgNGfmMfDifJP4Z682zBWrxC+hotd0/h5wMoUfCkD5xrBuE3102I9g6fETlHqRt9mCZr5fjT0u1QoNcx+jdwj3YPgQHMseH/Nc5i2vKcGacYTeUkjyB5VSi3DlOvvR4rsPWOb3UGcKVJznWRjlZkGXbhdQqf4A87lBIGY1dmVxLuJg3IIvOKDZMNbrQ+UlkBKZ+zsVQCrsEyQeTOJ34cFl0O0cyppnc1KOtNSZ5EAqvsIekg3ozsVCDbhBZC1DRFaSh3OR7b3seNjkx4iFam2YGteEgzsc929+LdDcZB0pQIymQ6UOc+jbT7UFJiudQ58faTS6//bOYhjKjKNAihudzve59beWIsmF3ono6LNdOYRW67DJ5kW0wm9DJdGrwJa4qkwgeR0kGDqduL1x/9uB/djkdtu/83zbaGQPrwxiP2AlxTzdY8P5NhZWvqST9aA+ovTITMCxEbjtv76EQLyQemK2rKQ/yxaokPdtFOI5lTr0sHxgl0df1+FHti5UL0TJ9sBnQyDPdXZUlovu2Sm5+Tn50XSzFSD67B2WfZOzdTsxzZUtnzgG/lpN9rQu59/PmBr3KVXzCWbA5gGRdkk1VfsXPSQFlZL65co8xDZwyYHc7AuMcsP9X0g+CnyHxCVkpfF0LYXmfAyB02Lcc0hMdmgXE9r7Y8EUsiar7Ts7jz9A+qXV1B5jbkkiEoalU/w2fyVnf8yZdhpb6tJF2h34eT6GUPpo/tpc2jktdBa0gQWTm6EgICgRKFDDKUR+Y/WF5k9kYPESkK/doEs3/QG5fzW3V+Ck60CDVQhRIb6wH+UKRm2N1Dq9s0vsy3BMlzvciyqiOzZqJbNM6PnN6Y0skkRYyEHNPQD/7Fsob8HZ4CyrUG3vtpseNieEf8tnwuUOrpAW2+i+q4nH+9XCPOYXgHgi4AIXjKqwO2cVMGsWOBJP5bh5F8qV97bxJIEVf3i5ya92HvFBWSMOHjOO9DAUl9mv1cpjAKIcdqvDT3AcnLtuvAfD2rN63U6E3n7OOaG/8C2pgvp26a3nI+tjjF29IVNZDSOJxixhT9zLdV+iarguEDNXiviW09HhkVv/GWoDLbbNzlqXzC1SA8RGKm6prdkdM32KbI05TMcKlgGui334RRgMQe5a5LWEfsrhz/4Chbnc4KB1SIuXw+4WtVchh/4P9nBeQDqZ3zAwzEjByywTVLgF3wVwIOHVHz313tOoEBgm7/9ZOmBMdCuPX0R9SAQgtG3nXmkM388rY2b9ecmxE3CQVo+NN/wf0J+EdiWVmW4/YDe1r69wXLIz3kk2OIjSDPQj/jm0fbpjzNuhn78r/bw5sVVrzYH+CsERc=";
      /// <summary>
      /// Returned in the top capacity band when the first processor has at most
      /// IntelXeonE52640CoresCount cores.
      /// </summary>
      public const string FiftyTerabyteTrialLicense = "aokBxGNLfUZmRzYSJ5lx3l/oCvuID6WRUmCRvcM9Y2s0mOX6zKPgTVSuFVkVflyjXWqbypepoN+UztIwIMHuYE+64VzyJ/Zs4mKlDaDr9syXGDgMdK/dbo3PeJPzkdbNWjAX1rcpu3UM0RxTkuqHUBBgZ9mpO37l6YUWQ4exYH2coIOY7401/LkUbFH+FR071KUHd1fF43GdPf0RTftN9Gc1u0EqmFAnb82zXZSK8KRGeIIcgfedrQbMn/sd8Nc6wPPjC3WhZnD58i1gFsmBmpsfnPuFUnzPXIgtV368vcC64nQZWZUPStVcmpKOku45c1oMBeuQomOQgKVEdYmoajxAHSqLggVGjps4gCEdYADQiVtF0l7g5g8g4NS0rCHjtqu4hBeQiYlzJ9xIhnMIuLAaTCnOn+SKL1NXaxBp0mwyodJeWqK4H63unJeS83FEdtWzL+4ckx3iHOZYfkrkeXRzhLQR2B8c7bslukTg/5Sc3aNrZr4v78Nd1b2Q5f19mMkV3MCcBFd5qXEKLazMOn2H2jRi9yPak6fLa4Y7HDCi8lrxGs74UhUmktULW7mjNCkOA49FP/zWTdXfVAAGEUN8Wmt3HtC9Q5A8GDjEITtXMwGES43pc1n7plEL5+b/TCWxgYOI67t+NHCHoG92pAxqFHl716nrW6C1UvgbfflpYfXqC9n9XcBSHfBZat/Xh9/g7gUQBJ3QpeMz6fUzcdbUUir80hVTl6rWOO3qka8paDdYtQqM+sph9Rxy9DEk00Zkre4weAbgojiUXWG+0moYwpE+bMydmA5IHtJe2u8BYraqvaKmGHoAZekD6WKXcwApABH+lCjNl2zZVEJcub7xVufya2LOMK6tR323pqTMygwamzTY65mJx0qbH9aOausIfDxOJf6eDUPz8AOodKQomhCPoKWqUnM5ZSYAxOHJwkRAydCbNwgLJ1X014nVFubE+vznb3/o5tOoSrVtI4evGqK7893J6s5eMZzGiPb7kLBk9owJ0a6LiJbi+kziq7SGrURYnfG/Ci9p2rQnScpESqWjxmC7BTy6BsMkfG7hrQNPk0RUmPWZvwLLtmCgTFljiNte0O85rVMZC3wcHlLUN4OwNuJDHyoWoqLv6b8TwmtP+uohDZgjudECbSHfcpAiOlWp5Cr4C6d0M+YwNNTDYGOqa32l/0MPW6birUWZh8YgE6tX4iaULpw//tb4ntSlQlSHKUOkFr9VbhHYrAbXrcXZDeV8R/dQkM1uFJmo00nlnKRm/znjN1lTAqy/UY1c8/Yhmnw6cOc4AtaQP2Op2pINoCd7MLCicil1PFgKblaXkd1ZQnz+NT2kPCOq6WS9W/hG39EFHxze9tWiOkbLWFCQyEqllElrOJtfTKWzeO8gih26Uv8Iw8kNjDcXBmGy43z3eWEOWge4I9Sm6O5VhsD4aPzi3O/b4LcXbOegkmKaJfm+FL+L2K8KUl7ORCENeCFt6o+6smQq/+e5IGov/v8ydfypl4SEY/GLEKX+WLXMQ5euGYksalYy7iUfMjlm+RInBDyMTlcKkqJZENr6cLVPLjvyO9nnqLNUMO7UqhEhkBoIKhG4pVet7tnp7BFLTLHbnKWiV6Pf7/7iK+OdGMtQwE4SdcIzuO8bTcQnTTJD4dhlquQk6VyM/LtAB621Xz+M63G1h41t0fC33p4wW7BBkGxBvmxvkr+mQCYDWGFgr2oDPA8VUhN8/931z/enwMV5MoXSKrbTYzSLAYK1j+plVONh0HVI8Y5o2tNCF0SinVqX+JXQlEPggalSxqUBgznhe/bekF3hE2wuHpcXA8T79imZ2qYi2DKkRISCWDpE6ezlSIMEObN+uGRvco58NEd+LJVip2CjeqvW3ZBYyLCfsjG2v1vnfAPJ1TkpEM3/zLuiqBBo9JEkCB9IwcpdLUhjK01Qg+A4bpQcxHvIXQ6jJZ2ctw9MMg/sTseKvtb1wA3j91BRyMauLmOM4h5cjxnxz54IfPj9VtKmG9F0Uh7WiWZYK5/chSAE6w1vMPj7Xi0UvK1/02ldhPjzqe5lucRngb8ZEyqTEsP22mxVud1HskM4B7LLSMX88gf9/Q7bFKytMp/79+54C5EfjFr53pk7IsjH7F5cx6bP9Ggvj4axbCMC4xTqtwIJ3uuym2Vhop3dE1xEdnTaQsxu9RqNmHGduOpf0zN3CpdNyPTFvBWqPXjC+xl5JdB/NGMD7FpcaUZjvh2OYfN95amLFmd4HQtwIZpn7Sn58pnwhZUDHW41UUr9QlmpmX8iPp9=";
        /// <summary>
        /// The three thresholds are 2^40, 2^41 and 2^42 (1, 2 and 4 TiB if Capacity counts bytes).
        /// Every comparison against them is strictly greater-than, so a value equal to a threshold
        /// belongs to the band below.
        /// </summary>
        private const ulong OneTerabyteThreshhold = 1099511627776;
        private const ulong TwoTerabyteThreshhold = 2199023255552;
        private const ulong FourTerabyteThreshhold = 4398046511104;
        /// <summary>
        /// Core-count cut-off used only in the top capacity band: 8 or fewer cores selects the
        /// fifty-terabyte license, 9 or more selects the forty-terabyte one.
        /// </summary>
        private const ushort IntelXeonE52640CoresCount = 8;
        /// <summary>
        /// Source of the controller, enclosure and drive slot summaries; its
        /// ApplianceMetadataNotFoundException is treated as "model unknown".
        /// </summary>
        private readonly IPhysicalApplianceMetadataService _applianceMetadataService;
        /// <summary>
        /// Consulted only after a drive above FourTerabyteThreshhold is found, to read processor
        /// information.
        /// </summary>
        private readonly ICommonMetadataService _commonMetadataService;

        /// <summary>
        /// Stores both services without checks; a null argument would only fail later, when the
        /// method first uses that service.
        /// </summary>
        public KingCobraTrialLicenseProvider(IPhysicalApplianceMetadataService applianceMetadataService, ICommonMetadataService commonMetadataService)
        {
            this._applianceMetadataService = applianceMetadataService;
            this._commonMetadataService = commonMetadataService;
        }

        /// <summary>
        /// Returns a license string on every path and never null. Exceptions other than
        /// ApplianceMetadataNotFoundException from either service are not caught and reach the
        /// caller.
        /// </summary>
        public override string GetApplianceTrialLicense()
        {
            // Starts as null so that the catch path below leaves it null and falls into the
            // default-license check.
            RaidControllerSummaryCollection controllerSummaryCollection = null;
            try
            {
                // Only ApplianceMetadataNotFoundException is swallowed here; any other exception
                // escapes the method.
                controllerSummaryCollection = _applianceMetadataService.GetAllControllersSummary();
            }
            catch (ApplianceMetadataNotFoundException)
            {
                //This may happen on attempt to initialize appliance through PhysicalController, when Agent is not installed
                //skip it and return default license
            }

            // Covers both a null result and an empty collection, so later code can assume at least
            // one controller summary exists.
            if (controllerSummaryCollection == null || !controllerSummaryCollection.Any())
            {
                Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");
                return FiveTerabyteTrialLicense;
            }

            // Only internal controllers count; if several are internal, the first in the
            // collection's order is used and the rest are ignored.
            RaidControllerSummary controller = controllerSummaryCollection.FirstOrDefault(c => c.IsInternal);

            if (controller == null)
            {
                Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");
                return FiveTerabyteTrialLicense;
            }

            // Only the first enclosure of the chosen controller is examined; later enclosures
            // never influence the result.
            EnclosureSummary enclosure = controller.EnclosuresSummary.FirstOrDefault();

            if (enclosure == null)
            {
                Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");
                return FiveTerabyteTrialLicense;
            }

            // The whole model decision rests on this single slot's capacity; other slots in the
            // enclosure are not looked at.
            DriveSlotSummary driveSlot = enclosure.DriveSlotsSummary.FirstOrDefault();

            if (driveSlot == null)
            {
                Logger.Warn("It is not possible to determine current Appliance model: a default trial license will be used");
                return FiveTerabyteTrialLicense;
            }

            // Top band first, so the checks run from largest to smallest. Example: a capacity of
            // 6,000,000,000,000 is above 4,398,046,511,104 and enters here. A capacity of exactly
            // 4,398,046,511,104 does not, and drops to the thirty-terabyte check.
            if (driveSlot.Capacity > FourTerabyteThreshhold)
            {
                // A fresh CommonMetadata instance is created for each call in this band and passed
                // to the service.
                var commonMetadata = new CommonMetadata();
                // Processors is read from the same instance right after this call, so the outcome
                // depends on the service filling it in.
                _commonMetadataService.GetCommonMetadata(commonMetadata, false);

                // Only the first processor entry is considered; core counts of further entries are
                // ignored.
                Processor processor = commonMetadata.Processors.FirstOrDefault();

                // A missing processor is treated the same as a high core count. Example: 12 cores,
                // or no processor entry, gives the forty-terabyte license; exactly 8 cores is not
                // greater than the limit and falls through to the fifty-terabyte license.
                if (processor == null || processor.NumberOfCores > IntelXeonE52640CoresCount)
                {
                    Logger.Debug("Trial License: Running on a DL4300 High Capacity Appliance");
                    return FortyTerabyteTrialLicense;
                }

                // Reached only with a processor of 8 or fewer cores and a drive above
                // FourTerabyteThreshhold.
                Logger.Debug("Trial License: Running on a DL4300 50TB Appliance");
                return FiftyTerabyteTrialLicense;
            }

            // Example: 3,000,000,000,000 is above 2,199,023,255,552 but, having failed the
            // previous check, not above 4,398,046,511,104, so it gets the thirty-terabyte license.
            if (driveSlot.Capacity > TwoTerabyteThreshhold)
            {
                Logger.Debug("Trial License: Running on a DL4300 30TB Appliance");
                return ThirtyTerabyteTrialLicense;
            }

            // Example: 2,000,000,000,000 is above 1,099,511,627,776 and not above
            // 2,199,023,255,552, so it gets the ten-terabyte license.
            if (driveSlot.Capacity > OneTerabyteThreshhold)
            {
                Logger.Debug("Trial License: Running on a DL4300 10TB Appliance");
                return TenTerabyteTrialLicense;
            }

            // Any capacity up to and including 1,099,511,627,776, zero included, ends here. This
            // returns the same string as the fallback paths, but logs at debug level instead of as
            // a warning.
            Logger.Debug("Trial License: Running on a DL4300 5TB Appliance");
            return FiveTerabyteTrialLicense;
        }
    }
}
