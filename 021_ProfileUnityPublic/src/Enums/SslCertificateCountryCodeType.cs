/*
 * Lists country and network codes as enum members, each tagged with an EnumDescription whose Name
 * holds a readable label and whose Description holds the upper-case code text. Only Us has an
 * explicit value of 0, and every later member takes the previous value plus one, so the 243
 * members run from 0 to 242 in the order they are declared. United States and Canada come first,
 * then AX, then the other two-letter entries in code order from AD to ZM, then eight longer codes
 * ending with ARPA. Member names are the codes in title case, so ToString gives "Us" while the
 * Description carries "US".
 */
using System.ComponentModel;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// No underlying type is given, so it is int. Only 0 through 242 are named. A cast such as
    /// (SslCertificateCountryCodeType)243 still compiles and runs, and yields a value with no
    /// member, so Enum.IsDefined is the check when a number arrives from outside.
    /// </summary>
    public enum SslCertificateCountryCodeType
    {
        #region Countries

        /// <summary>
        /// The explicit 0 anchors the whole numbering. Each following member counts up from here,
        /// so changing this value or moving this line renumbers all 243 entries.
        /// </summary>
        [EnumDescription(Name = "United States of America", Description = "US")] Us = 0,

        /// <summary>
        /// Ca is 1 and sits ahead of the code-ordered run. Anything that enumerates or sorts
        /// members by value therefore meets the United States and Canada before every other entry.
        /// </summary>
        [EnumDescription(Name = "Canada", Description = "CA")] Ca,

        /// <summary>
        /// Ax is 2 and is the only two-letter entry outside code order; the alphabetical run starts
        /// at Ad. Its Name begins with a non-ASCII letter, Å, which any output limited to ASCII
        /// would have to encode.
        /// </summary>
        [EnumDescription(Name = "Åland Islands", Description = "AX")] Ax,

        /// <summary>
        /// Ad is 3, and from here on a value is simply the entry's position counted from Us at 0.
        /// Inserting a new entry anywhere raises by one the value of every entry after it, so an
        /// integer already stored for one of those entries would then name a different place.
        /// </summary>
        [EnumDescription(Name = "Andorra", Description = "AD")] Ad,

        [EnumDescription(Name = "United Arab Emirates", Description = "AE")] Ae,

        [EnumDescription(Name = "Afghanistan", Description = "AF")] Af,

        [EnumDescription(Name = "Antigua and Barbuda", Description = "AG")] Ag,

        [EnumDescription(Name = "Anguilla", Description = "AI")] Ai,

        [EnumDescription(Name = "Albania", Description = "AL")] Al,

        [EnumDescription(Name = "Armenia", Description = "AM")] Am,

        /// <summary>
        /// An is 10. Deleting any entry, this one included, lowers by one the value of all that
        /// follow. Here that would be the 232 entries now at 11 to 242.
        /// </summary>
        [EnumDescription(Name = "Netherlands Antilles", Description = "AN")] An,

        [EnumDescription(Name = "Angola", Description = "AO")] Ao,

        [EnumDescription(Name = "Antarctica", Description = "AQ")] Aq,

        [EnumDescription(Name = "Argentina", Description = "AR")] Ar,

        [EnumDescription(Name = "American Samoa", Description = "AS")] As,

        [EnumDescription(Name = "Austria", Description = "AT")] At,

        [EnumDescription(Name = "Australia", Description = "AU")] Au,

        [EnumDescription(Name = "Aruba", Description = "AW")] Aw,

        [EnumDescription(Name = "Azerbaijan", Description = "AZ")] Az,

        [EnumDescription(Name = "Bosnia and Herzegovina", Description = "BA")] Ba,

        [EnumDescription(Name = "Barbados", Description = "BB")] Bb,

        [EnumDescription(Name = "Bangladesh", Description = "BD")] Bd,

        [EnumDescription(Name = "Belgium", Description = "BE")] Be,

        [EnumDescription(Name = "Burkina Faso", Description = "BF")] Bf,

        [EnumDescription(Name = "Bulgaria", Description = "BG")] Bg,

        [EnumDescription(Name = "Bahrain", Description = "BH")] Bh,

        [EnumDescription(Name = "Burundi", Description = "BI")] Bi,

        [EnumDescription(Name = "Benin", Description = "BJ")] Bj,

        [EnumDescription(Name = "Bermuda", Description = "BM")] Bm,

        [EnumDescription(Name = "Brunei Darussalam", Description = "BN")] Bn,

        [EnumDescription(Name = "Bolivia", Description = "BO")] Bo,

        [EnumDescription(Name = "Brazil", Description = "BR")] Br,

        [EnumDescription(Name = "Bahamas", Description = "BS")] Bs,

        [EnumDescription(Name = "Bhutan", Description = "BT")] Bt,

        [EnumDescription(Name = "Bouvet Island", Description = "BV")] Bv,

        [EnumDescription(Name = "Botswana", Description = "BW")] Bw,

        [EnumDescription(Name = "Belize", Description = "BZ")] Bz,

        [EnumDescription(Name = "Cocos (Keeling) Islands", Description = "CC")] Cc,

        [EnumDescription(Name = "Central African Republic", Description = "CF")] Cf,

        [EnumDescription(Name = "Switzerland", Description = "CH")] Ch,

        /// <summary>
        /// This Name contains an apostrophe and parentheses, so it needs escaping wherever Name is
        /// placed inside quoted text.
        /// </summary>
        [EnumDescription(Name = "Cote D'Ivoire (Ivory Coast)", Description = "CI")] Ci,

        [EnumDescription(Name = "Cook Islands", Description = "CK")] Ck,

        [EnumDescription(Name = "Chile", Description = "CL")] Cl,

        [EnumDescription(Name = "Cameroon", Description = "CM")] Cm,

        [EnumDescription(Name = "China", Description = "CN")] Cn,

        [EnumDescription(Name = "Colombia", Description = "CO")] Co,

        [EnumDescription(Name = "Costa Rica", Description = "CR")] Cr,

        /// <summary>
        /// Cs is 47 and Cz is 51. The older and current Czech labels are separate members with
        /// separate codes, not two names for one value.
        /// </summary>
        [EnumDescription(Name = "Czechoslovakia (former)", Description = "CS")] Cs,

        [EnumDescription(Name = "Cape Verde", Description = "CV")] Cv,

        [EnumDescription(Name = "Christmas Island", Description = "CX")] Cx,

        [EnumDescription(Name = "Cyprus", Description = "CY")] Cy,

        [EnumDescription(Name = "Czech Republic", Description = "CZ")] Cz,

        [EnumDescription(Name = "Germany", Description = "DE")] De,

        [EnumDescription(Name = "Djibouti", Description = "DJ")] Dj,

        [EnumDescription(Name = "Denmark", Description = "DK")] Dk,

        [EnumDescription(Name = "Dominica", Description = "DM")] Dm,

        [EnumDescription(Name = "Dominican Republic", Description = "DO")] Do,

        [EnumDescription(Name = "Algeria", Description = "DZ")] Dz,

        [EnumDescription(Name = "Ecuador", Description = "EC")] Ec,

        [EnumDescription(Name = "Estonia", Description = "EE")] Ee,

        [EnumDescription(Name = "Egypt", Description = "EG")] Eg,

        [EnumDescription(Name = "Western Sahara", Description = "EH")] Eh,

        [EnumDescription(Name = "Eritrea", Description = "ER")] Er,

        [EnumDescription(Name = "Spain", Description = "ES")] Es,

        [EnumDescription(Name = "Ethiopia", Description = "ET")] Et,

        [EnumDescription(Name = "Finland", Description = "FI")] Fi,

        [EnumDescription(Name = "Fiji", Description = "FJ")] Fj,

        [EnumDescription(Name = "Falkland Islands (Malvinas)", Description = "FK")] Fk,

        [EnumDescription(Name = "Micronesia", Description = "FM")] Fm,

        [EnumDescription(Name = "Faroe Islands", Description = "FO")] Fo,

        [EnumDescription(Name = "France", Description = "FR")] Fr,

        /// <summary>
        /// Fx is 71 and Fr is 70. They are separate members whose Descriptions, "FX" and "FR",
        /// differ.
        /// </summary>
        [EnumDescription(Name = "France, Metropolitan", Description = "FX")] Fx,

        [EnumDescription(Name = "Gabon", Description = "GA")] Ga,

        /// <summary>
        /// Gb is 73. Both the member name and the Description use GB; no member in this list
        /// carries "UK" as its Description, even though the Name text mentions it.
        /// </summary>
        [EnumDescription(Name = "Great Britain (UK)", Description = "GB")] Gb,

        [EnumDescription(Name = "Grenada", Description = "GD")] Gd,

        [EnumDescription(Name = "Georgia", Description = "GE")] Ge,

        [EnumDescription(Name = "French Guiana", Description = "GF")] Gf,

        [EnumDescription(Name = "Guernsey", Description = "GG")] Gg,

        [EnumDescription(Name = "Ghana", Description = "GH")] Gh,

        [EnumDescription(Name = "Gibraltar", Description = "GI")] Gi,

        [EnumDescription(Name = "Greenland", Description = "GL")] Gl,

        [EnumDescription(Name = "Gambia", Description = "GM")] Gm,

        [EnumDescription(Name = "Guinea", Description = "GN")] Gn,

        [EnumDescription(Name = "Guadeloupe", Description = "GP")] Gp,

        [EnumDescription(Name = "Equatorial Guinea", Description = "GQ")] Gq,

        [EnumDescription(Name = "Greece", Description = "GR")] Gr,

        /// <summary>
        /// Names may abbreviate, as here, or add a parenthetical, as with Hr and Nz. The bare code
        /// lives only in Description, never reliably in Name.
        /// </summary>
        [EnumDescription(Name = "S. Georgia and S. Sandwich Isls.", Description = "GS")] Gs,

        [EnumDescription(Name = "Guatemala", Description = "GT")] Gt,

        [EnumDescription(Name = "Guam", Description = "GU")] Gu,

        [EnumDescription(Name = "Guinea-Bissau", Description = "GW")] Gw,

        [EnumDescription(Name = "Guyana", Description = "GY")] Gy,

        [EnumDescription(Name = "Hong Kong", Description = "HK")] Hk,

        [EnumDescription(Name = "Heard and McDonald Islands", Description = "HM")] Hm,

        [EnumDescription(Name = "Honduras", Description = "HN")] Hn,

        [EnumDescription(Name = "Croatia (Hrvatska)", Description = "HR")] Hr,

        [EnumDescription(Name = "Haiti", Description = "HT")] Ht,

        [EnumDescription(Name = "Hungary", Description = "HU")] Hu,

        [EnumDescription(Name = "Indonesia", Description = "ID")] Id,

        [EnumDescription(Name = "Ireland", Description = "IE")] Ie,

        [EnumDescription(Name = "Israel", Description = "IL")] Il,

        [EnumDescription(Name = "Isle of Man", Description = "IM")] Im,

        [EnumDescription(Name = "India", Description = "IN")] In,

        [EnumDescription(Name = "British Indian Ocean Territory", Description = "IO")] Io,

        [EnumDescription(Name = "Iceland", Description = "IS")] Is,

        [EnumDescription(Name = "Italy", Description = "IT")] It,

        [EnumDescription(Name = "Jersey", Description = "JE")] Je,

        [EnumDescription(Name = "Jamaica", Description = "JM")] Jm,

        [EnumDescription(Name = "Jordan", Description = "JO")] Jo,

        /// <summary>
        /// A worked check of the numbering rule: Jp sits 108 entries after Us, so its value is 108.
        /// </summary>
        [EnumDescription(Name = "Japan", Description = "JP")] Jp,

        [EnumDescription(Name = "Kenya", Description = "KE")] Ke,

        [EnumDescription(Name = "Kyrgyzstan", Description = "KG")] Kg,

        [EnumDescription(Name = "Cambodia", Description = "KH")] Kh,

        [EnumDescription(Name = "Kiribati", Description = "KI")] Ki,

        [EnumDescription(Name = "Comoros", Description = "KM")] Km,

        [EnumDescription(Name = "Saint Kitts and Nevis", Description = "KN")] Kn,

        [EnumDescription(Name = "Korea (South)", Description = "KR")] Kr,

        [EnumDescription(Name = "Kuwait", Description = "KW")] Kw,

        [EnumDescription(Name = "Cayman Islands", Description = "KY")] Ky,

        [EnumDescription(Name = "Kazakhstan", Description = "KZ")] Kz,

        [EnumDescription(Name = "Laos", Description = "LA")] La,

        [EnumDescription(Name = "Saint Lucia", Description = "LC")] Lc,

        [EnumDescription(Name = "Liechtenstein", Description = "LI")] Li,

        [EnumDescription(Name = "Sri Lanka", Description = "LK")] Lk,

        [EnumDescription(Name = "Lesotho", Description = "LS")] Ls,

        [EnumDescription(Name = "Lithuania", Description = "LT")] Lt,

        [EnumDescription(Name = "Luxembourg", Description = "LU")] Lu,

        [EnumDescription(Name = "Latvia", Description = "LV")] Lv,

        [EnumDescription(Name = "Libya", Description = "LY")] Ly,

        [EnumDescription(Name = "Morocco", Description = "MA")] Ma,

        [EnumDescription(Name = "Monaco", Description = "MC")] Mc,

        [EnumDescription(Name = "Moldova", Description = "MD")] Md,

        [EnumDescription(Name = "Montenegro", Description = "ME")] Me,

        [EnumDescription(Name = "Madagascar", Description = "MG")] Mg,

        [EnumDescription(Name = "Marshall Islands", Description = "MH")] Mh,

        [EnumDescription(Name = "Macedonia", Description = "MK")] Mk,

        [EnumDescription(Name = "Mali", Description = "ML")] Ml,

        [EnumDescription(Name = "Myanmar", Description = "MM")] Mm,

        [EnumDescription(Name = "Mongolia", Description = "MN")] Mn,

        [EnumDescription(Name = "Macau", Description = "MO")] Mo,

        [EnumDescription(Name = "Northern Mariana Islands", Description = "MP")] Mp,

        [EnumDescription(Name = "Martinique", Description = "MQ")] Mq,

        [EnumDescription(Name = "Mauritania", Description = "MR")] Mr,

        [EnumDescription(Name = "Montserrat", Description = "MS")] Ms,

        [EnumDescription(Name = "Malta", Description = "MT")] Mt,

        [EnumDescription(Name = "Mauritius", Description = "MU")] Mu,

        [EnumDescription(Name = "Maldives", Description = "MV")] Mv,

        [EnumDescription(Name = "Malawi", Description = "MW")] Mw,

        [EnumDescription(Name = "Mexico", Description = "MX")] Mx,

        [EnumDescription(Name = "Malaysia", Description = "MY")] My,

        [EnumDescription(Name = "Mozambique", Description = "MZ")] Mz,

        [EnumDescription(Name = "Namibia", Description = "NA")] Na,

        [EnumDescription(Name = "New Caledonia", Description = "NC")] Nc,

        [EnumDescription(Name = "Niger", Description = "NE")] Ne,

        [EnumDescription(Name = "Norfolk Island", Description = "NF")] Nf,

        [EnumDescription(Name = "Nigeria", Description = "NG")] Ng,

        [EnumDescription(Name = "Nicaragua", Description = "NI")] Ni,

        [EnumDescription(Name = "Netherlands", Description = "NL")] Nl,

        [EnumDescription(Name = "Norway", Description = "NO")] No,

        [EnumDescription(Name = "Nepal", Description = "NP")] Np,

        [EnumDescription(Name = "Nauru", Description = "NR")] Nr,

        [EnumDescription(Name = "Neutral Zone", Description = "NT")] Nt,

        [EnumDescription(Name = "Niue", Description = "NU")] Nu,

        [EnumDescription(Name = "New Zealand (Aotearoa)", Description = "NZ")] Nz,

        [EnumDescription(Name = "Oman", Description = "OM")] Om,

        [EnumDescription(Name = "Panama", Description = "PA")] Pa,

        [EnumDescription(Name = "Peru", Description = "PE")] Pe,

        [EnumDescription(Name = "French Polynesia", Description = "PF")] Pf,

        [EnumDescription(Name = "Papua New Guinea", Description = "PG")] Pg,

        [EnumDescription(Name = "Philippines", Description = "PH")] Ph,

        [EnumDescription(Name = "Pakistan", Description = "PK")] Pk,

        [EnumDescription(Name = "Poland", Description = "PL")] Pl,

        [EnumDescription(Name = "St. Pierre and Miquelon", Description = "PM")] Pm,

        [EnumDescription(Name = "Pitcairn", Description = "PN")] Pn,

        [EnumDescription(Name = "Puerto Rico", Description = "PR")] Pr,

        [EnumDescription(Name = "Palestinian Territory", Description = "PS")] Ps,

        [EnumDescription(Name = "Portugal", Description = "PT")] Pt,

        [EnumDescription(Name = "Palau", Description = "PW")] Pw,

        [EnumDescription(Name = "Paraguay", Description = "PY")] Py,

        [EnumDescription(Name = "Qatar", Description = "QA")] Qa,

        [EnumDescription(Name = "Reunion", Description = "RE")] Re,

        [EnumDescription(Name = "Romania", Description = "RO")] Ro,

        [EnumDescription(Name = "Serbia", Description = "RS")] Rs,

        [EnumDescription(Name = "Russian Federation", Description = "RU")] Ru,

        [EnumDescription(Name = "Rwanda", Description = "RW")] Rw,

        [EnumDescription(Name = "Saudi Arabia", Description = "SA")] Sa,

        [EnumDescription(Name = "Solomon Islands", Description = "SB")] Sb,

        [EnumDescription(Name = "Seychelles", Description = "SC")] Sc,

        [EnumDescription(Name = "Sweden", Description = "SE")] Se,

        [EnumDescription(Name = "Singapore", Description = "SG")] Sg,

        [EnumDescription(Name = "St. Helena", Description = "SH")] Sh,

        [EnumDescription(Name = "Slovenia", Description = "SI")] Si,

        [EnumDescription(Name = "Svalbard and Jan Mayen Islands", Description = "SJ")] Sj,

        [EnumDescription(Name = "Slovak Republic", Description = "SK")] Sk,

        [EnumDescription(Name = "Sierra Leone", Description = "SL")] Sl,

        [EnumDescription(Name = "San Marino", Description = "SM")] Sm,

        [EnumDescription(Name = "Senegal", Description = "SN")] Sn,

        [EnumDescription(Name = "Suriname", Description = "SR")] Sr,

        [EnumDescription(Name = "Sao Tome and Principe", Description = "ST")] St,

        /// <summary>
        /// Su is 198. Like Cs, its Name marks it as former, yet it is a full member with its own
        /// value and can be selected like any other.
        /// </summary>
        [EnumDescription(Name = "USSR (former)", Description = "SU")] Su,

        [EnumDescription(Name = "El Salvador", Description = "SV")] Sv,

        [EnumDescription(Name = "Swaziland", Description = "SZ")] Sz,

        [EnumDescription(Name = "Turks and Caicos Islands", Description = "TC")] Tc,

        [EnumDescription(Name = "Chad", Description = "TD")] Td,

        [EnumDescription(Name = "French Southern Territories", Description = "TF")] Tf,

        [EnumDescription(Name = "Togo", Description = "TG")] Tg,

        [EnumDescription(Name = "Thailand", Description = "TH")] Th,

        [EnumDescription(Name = "Tajikistan", Description = "TJ")] Tj,

        [EnumDescription(Name = "Tokelau", Description = "TK")] Tk,

        [EnumDescription(Name = "Turkmenistan", Description = "TM")] Tm,

        [EnumDescription(Name = "Tunisia", Description = "TN")] Tn,

        [EnumDescription(Name = "Tonga", Description = "TO")] To,

        [EnumDescription(Name = "East Timor", Description = "TP")] Tp,

        [EnumDescription(Name = "Turkey", Description = "TR")] Tr,

        [EnumDescription(Name = "Trinidad and Tobago", Description = "TT")] Tt,

        [EnumDescription(Name = "Tuvalu", Description = "TV")] Tv,

        [EnumDescription(Name = "Taiwan", Description = "TW")] Tw,

        [EnumDescription(Name = "Tanzania", Description = "TZ")] Tz,

        [EnumDescription(Name = "Ukraine", Description = "UA")] Ua,

        [EnumDescription(Name = "Uganda", Description = "UG")] Ug,

        /// <summary>
        /// Um and Us both name the United States in their Name text. They are still distinct
        /// members, 218 and 0, with distinct Descriptions.
        /// </summary>
        [EnumDescription(Name = "US Minor Outlying Islands", Description = "UM")] Um,

        [EnumDescription(Name = "Uruguay", Description = "UY")] Uy,

        [EnumDescription(Name = "Uzbekistan", Description = "UZ")] Uz,

        [EnumDescription(Name = "Vatican City State (Holy See)", Description = "VA")] Va,

        [EnumDescription(Name = "Saint Vincent and the Grenadines", Description = "VC")] Vc,

        [EnumDescription(Name = "Venezuela", Description = "VE")] Ve,

        [EnumDescription(Name = "Virgin Islands (British)", Description = "VG")] Vg,

        [EnumDescription(Name = "Virgin Islands (U.S.)", Description = "VI")] Vi,

        [EnumDescription(Name = "Viet Nam", Description = "VN")] Vn,

        [EnumDescription(Name = "Vanuatu", Description = "VU")] Vu,

        [EnumDescription(Name = "Wallis and Futuna Islands", Description = "WF")] Wf,

        [EnumDescription(Name = "Samoa", Description = "WS")] Ws,

        [EnumDescription(Name = "Yemen", Description = "YE")] Ye,

        [EnumDescription(Name = "Mayotte", Description = "YT")] Yt,

        [EnumDescription(Name = "South Africa", Description = "ZA")] Za,

        /// <summary>
        /// Zm at 234 ends the two-letter run. The eight members after it carry Descriptions of
        /// three or four letters.
        /// </summary>
        [EnumDescription(Name = "Zambia", Description = "ZM")] Zm,

        /// <summary>
        /// Com is 235. The member name is still its Description in title case, "Com" for "COM".
        /// Code that expects every Description to be two characters long will meet these eight
        /// exceptions.
        /// </summary>
        [EnumDescription(Name = "US Commercial", Description = "COM")] Com,

        [EnumDescription(Name = "US Educational", Description = "EDU")] Edu,

        [EnumDescription(Name = "US Government", Description = "GOV")] Gov,

        /// <summary>
        /// Int is an ordinary identifier here, not the int keyword. C# is case-sensitive, so Int
        /// compiles, as do Do, Is, In and As earlier in the list.
        /// </summary>
        [EnumDescription(Name = "International", Description = "INT")] Int,

        [EnumDescription(Name = "US Military", Description = "MIL")] Mil,

        [EnumDescription(Name = "Network", Description = "NET")] Net,

        [EnumDescription(Name = "Non-Profit Organization", Description = "ORG")] Org,

        /// <summary>
        /// Arpa is the last member, at 242, and the only one with a four-letter Description. It has
        /// no trailing comma, so a member added after it needs a comma placed here first.
        /// </summary>
        [EnumDescription(Name = "Old style Arpanet", Description = "ARPA")] Arpa

        #endregion
    }
}
