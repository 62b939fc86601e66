/*
 * Maps each drive letter A through Z to an enum value, with an EnumDescription attribute giving
 * its display name as the letter followed by a colon. Values are explicit and run from 0 to 25 in
 * alphabetical order, so a letter's value is its offset from A: H is 7, because H is the eighth
 * letter.
 */
using System.ComponentModel;

using ProfileUnity.Public.Attributes;


namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Because each value equals its alphabet offset, a letter converts with plain arithmetic: 'D'
    /// - 'A' gives 3, which is D.
    /// </summary>
    public enum DriveLetterType
    {
        [EnumDescription(Name = "A:", Description = "")]
        A = 0,
        [EnumDescription(Name = "B:", Description = "")]
        B = 1,
        [EnumDescription(Name = "C:", Description = "")]
        C = 2,
        [EnumDescription(Name = "D:", Description = "")]
        D = 3,
        [EnumDescription(Name = "E:", Description = "")]
        E = 4,
        [EnumDescription(Name = "F:", Description = "")]
        F = 5,
        [EnumDescription(Name = "G:", Description = "")]
        G = 6,
        [EnumDescription(Name = "H:", Description = "")]
        H = 7,
        [EnumDescription(Name = "I:", Description = "")]
        I = 8,
        [EnumDescription(Name = "J:", Description = "")]
        J = 9,
        [EnumDescription(Name = "K:", Description = "")]
        K = 10,
        [EnumDescription(Name = "L:", Description = "")]
        L = 11,
        [EnumDescription(Name = "M:", Description = "")]
        M = 12,
        [EnumDescription(Name = "N:", Description = "")]
        N = 13,
        [EnumDescription(Name = "O:", Description = "")]
        O = 14,
        [EnumDescription(Name = "P:", Description = "")]
        P = 15,
        [EnumDescription(Name = "Q:", Description = "")]
        Q = 16,
        [EnumDescription(Name = "R:", Description = "")]
        R = 17,
        [EnumDescription(Name = "S:", Description = "")]
        S = 18,
        [EnumDescription(Name = "T:", Description = "")]
        T = 19,
        [EnumDescription(Name = "U:", Description = "")]
        U = 20,
        [EnumDescription(Name = "V:", Description = "")]
        V = 21,
        [EnumDescription(Name = "W:", Description = "")]
        W = 22,
        [EnumDescription(Name = "X:", Description = "")]
        X = 23,
        [EnumDescription(Name = "Y:", Description = "")]
        Y = 24,
        /// <summary>
        /// Z = 25 is the highest member, so casting 26 or more yields a number with no named
        /// letter.
        /// </summary>
        [EnumDescription(Name = "Z:", Description = "")]
        Z = 25
    }
}
