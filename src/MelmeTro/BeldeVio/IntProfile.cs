/*
 * Holds the XML fragments that Profile.Info joins into its description: a namespace declaration,
 * the action input (get, update, delete or replace, default get), the profile attribute input and
 * the output.
 */
using System;

namespace MelmeTro.BeldeVio
{
    public class IntProfile
    {
        internal static String NamespaceInfo = "<ns prefix='profile' name='http://www.feedengine.example/ns?ProfileOps/v1'/>";
        internal static String ActionInput = "<input name=action desc='The action to be performed on the profile.' values='get, update, delete, replace' default='get' req='true'/>";
        internal static String ProfileInput = "<input name=profile:* desc='The profile attribute to be manipulated.'/>";
        internal static String ProfileOutput = "<output name=profile:* desc='The profile as a result of the action.'/>";
    }
}
