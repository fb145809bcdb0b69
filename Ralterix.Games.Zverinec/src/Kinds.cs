namespace Ralterix.Games.Zverinec;

/// <summary>Стихия зверя; порядок — строки <see cref="Species"/> и круг силы в Species.Vs.</summary>
public enum Element { Water, Fire, Grass, Stone, Spark, Air }

/// <summary>Школа зверя: силовик, ментальщик или смешанный.</summary>
public enum School { Fizik, Mental, Mixed }

/// <summary>Характер зверя.</summary>
public enum Bend { Even, Fighter, Tank, Swift }

/// <summary>Форма по уровню; порядковый номер идёт в FormBonus.</summary>
public enum Form { Cub, Young, Adult, Ancient }

/// <summary>Стороны зверя в порядке массивов Base и Growth в Zver.</summary>
public enum Stat { Health, Power, Armor, Will, Speed }

/// <summary>Сектор колеса — в порядке World.Sectors.</summary>
public enum Sector { Coin, Feed, Ball, Treat, Healer, Gear, Egg, Wind }
