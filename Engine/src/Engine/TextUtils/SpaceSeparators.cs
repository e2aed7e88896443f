/*
 * Holds a shared array whose only separator is the space character.
 */
using System;

namespace Engine.TextUtils {
internal static class SpaceSeparators { 
public static Char[] Separators;
static SpaceSeparators() {
Separators = new Char[]{' '} ; } } }
