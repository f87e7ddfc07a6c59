/*
 * Requires implementers to supply GetSelectFrom, which returns a string.
 */
namespace RalreVel.Core.DatabaseAccessor.Entity;

public interface IGet
{
    string GetSelectFrom();
}
