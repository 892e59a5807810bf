using UnityEngine;

/// <summary>
/// A crew member as the scene sets it. skills holds the level, 1 (best) to 6, of each Skill
/// from Lazy to Watch, by the skill's value.
/// </summary>
[System.Serializable]
public class Character
{
  public string name;
  public int age;
  public string pronoun;
  public string possessive;
  public bool traitor;
  public bool dead;
  public Sprite cryoImg;
  public Sprite portraitImg;
  public Color color = Color.white;
  public int[] skills = new int[7];

  public int getSkill(Skill skill)
  {
      return skills[(int)skill];
  }
}
