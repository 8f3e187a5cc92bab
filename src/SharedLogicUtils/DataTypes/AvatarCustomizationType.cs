namespace SharedLogicUtils.DataTypes
{
    // The outfit slot an avatar item fills; an item id names its slot (see Outfit.ItemToCustomizationType).
    public enum AvatarCustomizationType
    {
        Unknown = -1,
        Bottom,
        Shoes,
        GenderLookAlikeMale_Bottom,
        GenderLookAlikeMale_Shoes,
        GenderLookAlikeFemale_Bottom,
        GenderLookAlikeFemale_Shoes,
        WhateverElseNonHead,
        WhateverFaceStuff,
        TransformFace,
        TransformBodyColor,
        TransformBody,
        FacialAccessory,
        EyeAccessory,
        HairStyle,
    }
}
