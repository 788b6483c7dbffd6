// What a carried parcel turns into when it is dropped; None is the empty default.
internal enum ParcelKind { None = 0, Coffee, Fart }
