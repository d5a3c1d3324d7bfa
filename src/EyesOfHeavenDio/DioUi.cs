/*
 * Loads twelve UI textures from an asset bundle at fixed paths, wraps each one in a centred sprite
 * at 100 pixels per unit, and caches both by name. Load must run first, or Texture and Icon return
 * null and SkillIcon has nothing to return. A missing asset throws and stops the load.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace EyesOfHeavenDio {
 internal static class DioUi {
  static readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>();static readonly Dictionary<string,Sprite> sprites=new Dictionary<string,Sprite>();
  internal static void Load(AssetBundle bundle){
   foreach(string name in new[]{"DioPortrait","DioCard","Combo","Knives","TimeSkip","TimeStop","Barrage","BloodDrain","StandJump","RoadRoller","ExKnives","StandBlock"}){var texture=bundle.LoadAsset<Texture2D>("Assets/UI/"+name+".png");if(!texture)throw new InvalidOperationException("Missing DIO UI asset: "+name);
    // Entries are keyed by name, so loading again replaces the old texture and sprite.
    textures[name]=texture;sprites[name]=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100);sprites[name].name="Dio"+name+"Icon";}
   DioPlugin.Log.LogInfo("DIO UI loaded: 2 portraits and 10 custom skill icons.");
  }
  /// <summary>
  /// An unknown name returns null.
  /// </summary>
  internal static Texture2D Texture(string name){return textures.TryGetValue(name,out Texture2D value)?value:null;}
  internal static Sprite Icon(string name){return sprites.TryGetValue(name,out Sprite value)?value:null;}
  /// <summary>
  /// Only these four state types are mapped; any other type throws instead of returning null.
  /// </summary>
  internal static Sprite SkillIcon(Type state){if(state==typeof(DioPunch))return Icon("Combo");if(state==typeof(DioKnives))return Icon("Knives");if(state==typeof(DioDash))return Icon("TimeSkip");if(state==typeof(DioTimeStop))return Icon("TimeStop");throw new ArgumentException("No DIO icon registered for "+state.Name);}
 }
}
