/*
 * Stores an angle as whole degrees, minutes and seconds plus a hemisphere, and turns it into
 * signed decimal degrees. The abstract base holds the three parts and does the arithmetic, while
 * each sealed subclass only supplies the sign from its own direction field. The parts are
 * protected internal, so other code in the assembly can read them directly without going through
 * the properties.
 */
namespace WelreRel.Common.Entities
{
  #region Coords (Base Class)
  public abstract class Coords
  {

    #region Methods

    protected internal abstract int Sign();

    public double ToDouble()
    {
      // Example: 59 degrees, 20 minutes, 30 seconds South gives -(59 + 0.3333 + 0.008333) =
      // -59.341667 (approx.), with no rounding; parts are not range-checked, so 75 minutes simply
      // adds 1.25 degrees.
      return Sign() * (mDegrees + (mMinutes / 60.0) + (mSeconds / (60.00 * 60.00)));
    }

    #endregion

    #region Member Properties

    public int Degrees
    {
      get
      {
        return mDegrees;
      }
      set
      {
        this.mDegrees = value;
      }
    }
    public int Minutes
    {
      get
      {
        return mMinutes;
      }
      set
      {
        this.mMinutes = value;
      }
    }
    public int Seconds
    {
      get
      {
        return this.mSeconds;
      }
      set
      {
        this.mSeconds = value;
      }
    }
    #endregion

    #region Fields

    protected internal int mDegrees = 0;
    protected internal int mMinutes = 0;
    protected internal int mSeconds = 0;

    #endregion
  } 
  #endregion

  #region LatitudeCoords : Coords
  public sealed class LatitudeCoords : Coords
  {
    #region Constructors

    public LatitudeCoords(int degrees, int minutes, int seconds, LatitudeDirection direction)
    {
      this.mDegrees = degrees;
      this.mMinutes = minutes;
      this.mSeconds = seconds;
      this.mDirection = direction;
    }

    #endregion

    #region Methods

    protected internal override int Sign()
    {
      // Any direction value other than North counts as southern and yields -1.
      return ((this.mDirection == LatitudeDirection.North)) ? 1 : -1;
    }


    #endregion

    #region Member Properties

    public LatitudeDirection Direction
    {
      get
      {
        return mDirection;
      }
      set
      {
        this.mDirection = value;
      }
    }


    #endregion

    #region Fields

    LatitudeDirection mDirection = LatitudeDirection.North;

    #endregion
  }
  #endregion

  #region LongitudeCoords : Coords

  #region LongitudeCoords

  public sealed class LongitudeCoords : Coords
  {
    #region Constructors

    public LongitudeCoords(int degrees, int minutes, int seconds, LongitudeDirection direction)
    {
      this.mDegrees = degrees;
      this.mMinutes = minutes;
      this.mSeconds = seconds;
      this.mDirection = direction;
    }

    #endregion

    #region Methods

    protected internal override int Sign()
    {
      // Any direction value other than East counts as western and yields -1.
      return ((this.mDirection == LongitudeDirection.East)) ? 1 : -1;
    }


    #endregion

    #region Member Properties

    public LongitudeDirection Direction
    {
      get
      {
        return mDirection;
      }
      set
      {
        this.mDirection = value;
      }
    }


    #endregion

    #region Fields

    internal LongitudeDirection mDirection = LongitudeDirection.East;

    #endregion
  } 
  #endregion
  #endregion
}
