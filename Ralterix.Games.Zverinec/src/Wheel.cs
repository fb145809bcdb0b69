namespace Ralterix.Games.Zverinec;
using System;
using System.Collections.Generic;

/// <summary>
/// Рулётка: волчок, который тормозит сам или останавливается по сигналу со
/// стороны. Скорость гаснет по квадрату оставшегося времени.
/// </summary>
public sealed class Wheel
{
    /// <summary>Секторов на круге.
    /// </summary>
    public const int Count = 8;
    /// <summary>
    /// Speed at the start of a spin, in sectors per second; it falls to zero as the square of the
    /// remaining time.
    /// </summary>
    private const double StartSpeed = 6;

    /// <summary>С этой скорости и ниже пройденный сектор называют.</summary>
    private const double NamedFrom = 4.2;

    private readonly double _spin;
    private double _t;
    private double _pos;
    private int _last;

    public Wheel(System.Random rng)
    {
        // Spin length is random in 3.0..6.5 seconds.
        _spin = 3.0 + rng.NextDouble() * 3.5;
        Speed = StartSpeed;
    }

    /// <summary>Длительность раскрутки.</summary>
    public double Spin => _spin;

    /// <summary>Текущая скорость, в секторах.</summary>
    public double Speed { get; private set; }

    /// <summary>Сектор, против которого волчок сейчас.</summary>
    public int Sector => ((int)Math.Floor(_pos) % Count + Count) % Count;

    public bool Over { get; private set; }

    /// <summary>Остановлен по сигналу, а не сам.</summary>
    public bool ByHand { get; private set; }

    /// <summary>Продвигает волчок на dt и возвращает секторы, пройденные за
    /// шаг, с пометкой, называть ли их.</summary>
    public List<(int Sector, bool AtCenter)> Step(double dt)
    {
        var seen = new List<(int, bool)>();
        if (Over || dt <= 0) return seen;
        _t = Math.Min(_spin, _t + dt);
        var k = 1 - _t / _spin;
        Speed = StartSpeed * k * k;
        // Position is the integral of the speed: 6 * spin * (1 - k³) / 3. Example: a 3 s spin ends
        // at 6 sectors, a 6.5 s spin at 13.
        _pos = StartSpeed * _spin * (1 - k * k * k) / 3;
        var end = (int)Math.Floor(_pos);
        // Starts after the last reported sector, so a sector passed earlier is never reported
        // twice, even with large or uneven dt.
        for (var s = _last + 1; s <= end; s++)
            seen.Add(((s % Count + Count) % Count, Speed <= NamedFrom));
        _last = Math.Max(_last, end);
        // Past the end of the spin, Step returns an empty list.
        if (_t >= _spin) Over = true;
        return seen;
    }

    /// <summary>Свист со стороны.</summary>
    public void Stop()
    {
        // A second stop, or a stop after the wheel ended by itself, leaves ByHand unchanged.
        if (Over) return;
        Over = true;
        ByHand = true;
    }

    /// <summary>Сколько ещё вертеться до остановки.</summary>
    public double Left => Math.Max(0, _spin - _t);
}
