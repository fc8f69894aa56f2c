/// <summary>
/// Categories of trash: paper, metal, plastic, garbage, fuel and mirror.
/// </summary>
public enum TrashType
{
    Paper,
    Metal,
    Plastic,
    Garbage,
    Fuel,
    Mirror
}
