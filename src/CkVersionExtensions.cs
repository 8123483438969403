/*
 * Adds an increment to a four-part version in place: the increment's lowest non-zero part sets the
 * level raised, and every part below it is zeroed. Parts above 999 carry into the next part, and a
 * Major overflow falls back to bumping the part chosen by _part2Increment.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;

static class CkVersionExtensions
{
    public static bool AddVersion(this CKVersion @this, CKVersion _Version, int _part2Increment)
    {
        bool bIncrementError = false;

        if      (_Version.Major > 0 && _Version.Minor == 0 && _Version.Patch == 0 && _Version.Build == 0)  //x.0.0.0
        {
            @this.Major += _Version.Major;
            @this.Minor = 0;
            @this.Patch = 0;
            @this.Build = 0;
        }
        else if (_Version.Minor > 0 && _Version.Patch == 0 && _Version.Build == 0)    //0.x.0.0
        {
            @this.Major += _Version.Major;
            @this.Minor += _Version.Minor;
            @this.Patch = 0;
            @this.Build = 0;
        }
        else if (_Version.Patch > 0 && _Version.Build == 0)     //0.0.x.0
        {
            @this.Major += _Version.Major;
            @this.Minor += _Version.Minor;
            @this.Patch += _Version.Patch;
            @this.Build = 0;
        }
        else
        {
            @this.Major += _Version.Major;
            @this.Minor += _Version.Minor;
            @this.Patch += _Version.Patch;
            @this.Build += _Version.Build;
        }

        if(@this.Build > 999) { @this.Build = 0; ++@this.Patch; }

        if (@this.Patch > 999) { @this.Build = 0; @this.Patch = 0; ++@this.Minor; }

        if (@this.Minor > 999) { @this.Build = 0; @this.Patch = 0; @this.Minor = 0; ++@this.Major; }

        if (@this.Major > 999)
        {
            CKVersion verOld = new CKVersion(@this);
            // 1 bumps Major, 2 Minor, 3 Patch, 4 Build; other values bump nothing.
            switch (_part2Increment)
            {
                case 4: ++verOld.Build; break;
                case 3: verOld.Build = 0; ++verOld.Patch; break;
                case 2: verOld.Build = 0; verOld.Patch = 0; ++verOld.Minor; break;
                case 1: verOld.Build = 0; verOld.Patch = 0; verOld.Minor = 0; ++verOld.Major; break;
            }

            // The bumped copy carries like the sum above.
            if (verOld.Build > 999) { verOld.Build = 0; ++verOld.Patch; }
            if (verOld.Patch > 999) { verOld.Build = 0; verOld.Patch = 0; ++verOld.Minor; }
            if (verOld.Minor > 999) { verOld.Build = 0; verOld.Patch = 0; verOld.Minor = 0; ++verOld.Major; }

            @this.Build = verOld.Build;
            @this.Patch = verOld.Patch;
            @this.Minor = verOld.Minor;
            @this.Major = verOld.Major;

            // The method returns true only when Major still overflows and is clamped here.
            if (@this.Major > 999)
            {
                @this.Major = 999;
                bIncrementError = true;
            }
        }

        return bIncrementError;
    }
}

//eof "UserExtensions.cs"
